using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace XmlExtensions
{
    public class XmlElementPositions
    {
        /// <summary>
        /// Finds the index of the closing element of a non-empty element. <c>(&lt;element&gt;&lt;/element&gt;)</c>
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="element">The element.</param>
        /// <param name="start">The index of the element's opening tag.</param>
        /// <returns>
        /// The position of the beginning of closing element tag; otherwise <paramref name="start" />.
        /// </returns>
        public static int FindEndElement(string text, string element, int start)
        {
            // Searching a substring makes match indexes relative to start, so start is added back
            // on return.
            MatchCollection matchCollection = Regex.Matches(text.Substring(start, text.Length - start),
                                                            RegexStrings.GetEndElementRegex(element));

            int openTags = 0;
            int position = 0;
            foreach (Match match in matchCollection)
            {
                var value = match.Groups[0].Value;
                // Any match without "</" or "/>" counts as an opening tag, attributes or not.
                if (!value.Contains("</") && !value.Contains("/>"))
                {
                    openTags += 1;
                }
                else if (openTags > 0)
                {
                    openTags -= 1;
                }

                // Stops at the first tag that brings the count back to zero. If the first match is
                // a closing tag, the count is still zero, so that tag is taken.
                if (openTags == 0)
                {
                    position = match.Groups[0].Index;
                    break;
                }
            }

            // With no balancing tag, position stays 0 and start itself comes back. Example: start
            // 10 and a closing tag 25 characters into the substring give 35.
            return start + position;
        }

        /// <summary>
        /// Gets the ending position of an element's closing tag.
        /// </summary>
        /// <param name="text">line of text.</param>
        /// <param name="element">element name.</param>
        /// <param name="start">staring position within line of text (usually should be position of ending &lt; of element tag).</param>
        /// <returns></returns>
        public static int FindClosingElementEndPosition(string text, string element, int start)
        {
            // start must index the '<' of the opening tag; a start outside the string throws from
            // the indexer.
            if (text[start] != '<')
            {
                throw new Exception(String.Format("{0} is not the beginning of element tag.", start));
            }

            MatchCollection matches = Regex.Matches(text.Substring(start, text.Length - start),
                                                  RegexStrings.GetEndElementRegex(element));

            int level = 0; // Starting element is found when match = 1.
            int position = 0;
            foreach (Match match in matches)
            {
                string str = match.Groups[0].Value;
                if (!str.Contains("</") && !str.Contains("/>"))
                {
                    level += 1;
                }
                else if (level > 0)
                {
                    level -= 1;
                }
                if (level == 0)
                {
                    // One past the closing tag's '>'. Example: "<cat>x</cat>" from 0 matches
                    // "</cat>" at 6, length 6, giving 12.
                    position = match.Groups[0].Index + match.Groups[0].Length;
                    break;
                }
            }

            // A found tag always makes position at least 1, so 0 means no balancing tag and -1 is
            // returned.
            if (position <= 0)
            {
                return -1;
            }

            return start + position;
        }

        /// <summary>
        /// Finds the index of the opening element of a non-empty element. <c>(&lt;element&gt;&lt;/element&gt;)</c>
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="element">The element.</param>
        /// <param name="start">The index of the element's closing tag.</param>
        /// <returns>
        /// The position of the beginning of opening element tag; otherwise 0.
        /// </returns>
        private static int FindStartElement(string text, string element, int start)
        {
            // Only the text before the closing tag is searched, so that tag is not among the
            // matches and the count starts at 1 for it. The "/" is removed so that "/cat" searches
            // for "cat".
            MatchCollection matchCollection = Regex.Matches(text.Substring(0, start),
                                                            RegexStrings.GetEndElementRegex(element.Replace("/", "")));

            int closingTags = 1;
            int position = 0;
            // Walks backwards from the nearest tag. Earlier closing tags add one, opening tags
            // subtract one, and tags containing "/>" leave the count alone.
            foreach (Match match in matchCollection.Cast<Match>().Reverse())
            {
                if (match.Groups[0].Value.Contains("</"))
                {
                    closingTags += 1;
                }
                else if (!match.Groups[0].Value.Contains("/>"))
                {
                    closingTags -= 1;
                }

                if (closingTags == 0)
                {
                    position = match.Groups[0].Index;
                    break;
                }
            }

            // 0 means both "not found" and "opening tag at index 0".
            return position;
        }

        /// <summary>
        /// Gets the comment positions in the xml text.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static List<Position> GetCommentPositions(string text)
        {
            var list = new List<Position>();
            // Singleline lets '.' cross line breaks, so multi-line comments match; the lazy ".+?"
            // ends each comment at its first "-->".
            var commentRegex = new Regex("(<!--.+?-->)", RegexOptions.Singleline);
            MatchCollection commentMatchCollection = commentRegex.Matches(text);
            if (commentMatchCollection.Count > 0)
            {
                foreach (Match match in commentMatchCollection)
                {
                    if (match.Groups.Count > 1)
                    {
                        var position = new Position
                        {
                            Start = match.Groups[1].Index,
                            End = match.Groups[1].Index + match.Groups[1].Length
                        };
                        list.Add(position);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Gets the positions of an element.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="startIndex">The start position.</param>
        /// <param name="includePadding">if set to <c>true</c> include padding.</param>
        /// <returns></returns>
        public static Position GetElementBlockPosition(string text, int startIndex, bool includePadding)
        {
            // startIndex may be anywhere inside a tag: its '<' is searched backwards and its '>'
            // forwards.
            int begElIndex = text.LastIndexOf("<", startIndex);
            int endElIndex = text.IndexOf(">", startIndex);
            // The substring runs from after '<' through '>', so "<cat a='1'>" yields "cat" and
            // "</cat>" yields "/cat".
            string element = XmlFormatLib.RemoveAttributes(text.Substring(begElIndex + 1, endElIndex - begElIndex));

            int startPosition, endPosition;
            // A name with "/" means the cursor is on a closing tag, so the search for the opening
            // tag goes backwards; otherwise it goes forwards for the closing tag.
            if (!element.Contains("/"))
            {
                startPosition = begElIndex;
                // -1 when no balancing closing tag is found.
                endPosition = FindClosingElementEndPosition(text, element, startPosition);
            }
            else
            {
                startPosition = FindStartElement(text, element, begElIndex);
                endPosition = endElIndex + 1;
            }

            // Check for comments
            if (IsComment(text, startIndex))
            {
                // Inside a comment, the block widens to the enclosing "<!--" and "-->".
                startPosition = text.LastIndexOf("<!--", startPosition);
                endPosition = text.IndexOf("-->", endPosition) + "-->".Length;
            }

            // Padding runs from the line break to the element. Example: "\r\n\t<cat>" has '\r' at
            // 0 and '<' at 3, so padding is 3 and the block takes in the line break and the tab.
            int startOfLinePosition = text.LastIndexOf("\r\n", startPosition);
            if (startOfLinePosition < 0)
            {
                // Fallback for text with '\n'-only line endings.
                startOfLinePosition = text.LastIndexOf('\n', startPosition);
            }
            // With no line break before the element, padding is 0 and the start is left as it is.
            int padding = startOfLinePosition < 0 ? 0 : startPosition - startOfLinePosition;

            if (includePadding)
            {
                startPosition -= padding;
            }

            return new Position(startPosition, endPosition);
        }

        /// <summary>
        /// Gets the name of the element at the position given
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static string GetElementName(int position, string text)
        {
            // Uses the nearest '>' at or after position, or the last one before it if none
            // follows. Attributes stay in the result: "<cat a='1'>" gives "cat a='1'".
            int endIndex = text.IndexOf(">", position);
            if (endIndex == -1)
            {
                endIndex = text.LastIndexOf(">", position);
            }

            if (endIndex > -1)
            {
                int beginIndex = text.LastIndexOf("<", endIndex);

                return text.Substring(beginIndex + 1, endIndex - beginIndex - 1);
            }
            // Only when the text has no '>' at all.
            return string.Empty;

        }

        /// <summary>
        /// Check to see if the element name specified exists in the xmlText
        /// </summary>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="xmlText">The XML text.</param>
        /// <returns></returns>
        public static bool ContainsElement(string elementName, string xmlText)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xmlText);
            // local-name() matches the element under any namespace prefix. elementName goes into a
            // single-quoted XPath literal, so it must not contain a quote. Malformed XML throws
            // from LoadXml.
            var value = doc.SelectSingleNode(string.Format("//*[local-name()='{0}']", elementName));
            return value != null;
        }

        /// <summary>
        /// Gets the element at the given slash-separated path.
        /// </summary>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="xmlText">The XML.</param>
        /// <returns>
        /// The element's node, or <c>null</c> if it is not found.
        /// </returns>
        public static XmlNode GetElement(string elementName, string xmlText)
        {
            string[] names = elementName.Split('/');
            var doc = new XmlDocument();
            doc.LoadXml(xmlText);
            XmlNode node = doc.SelectSingleNode(XPathBuilder(names));
            return node;
        }

        /// <summary>
        /// Builds the X path string.
        /// </summary>
        /// <param name="elementNames">The element names.</param>
        /// <returns></returns>
        public static string XPathBuilder(string[] elementNames)
        {
            var sb = new StringBuilder();
            // An empty array throws here. Only the first step uses "//", so the first name may be
            // at any depth; every later name must be a direct child.
            sb.AppendFormat("//*[local-name()='{0}']", elementNames[0]);
            for (int i = 1; i <= elementNames.Length - 1; i++)
            {
                var regex = new Regex(@"\*(\d+)");
                Match match = regex.Match(elementNames[i]);
                if (match.Success) // In case you have something like "node/*3/foo, XPath does not support this, so we have to work around
                {
                    sb.Append("/descendant::*[" + match.Groups[1].Value + "]");
                }
                else
                {
                    sb.AppendFormat("/*[local-name()='{0}']", elementNames[i]);
                }
            }

            return sb.ToString();
        }

        public static int GetLeadingWhitespaceCount(string xml, string nodeName)
        {
            // Captures spaces and tabs (not line breaks) right before "<nodeName". The lookahead
            // keeps "cat" from matching "category". A matching "</nodeName>" must follow, so a
            // self-closing node gives 0. Example: "  <cat>x</cat>" gives 2.
            var regex = new Regex(string.Format(@"([^\S\r\n]+)<{0}(?=[\s/>])[\s\S]+</{0}>", nodeName));
            var m = regex.Match(xml);
            // A failed match has an empty group, so the result is 0.
            return m.Groups[1].Length;
        }

        /// <summary>
        /// Determines whether the text at the position given is or in a comment
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <param name="position">The position.</param>
        /// <returns></returns>
        public static bool IsComment(string xml, int position)
        {
            bool matchFound = false;
            // Comment positions are rebuilt from the whole text on every call. End is exclusive,
            // so the final '>' of "-->" still counts as inside.
            List<Position> positions = GetCommentPositions(xml);
            foreach (Position pos in positions)
            {
                if (position >= pos.Start && position < pos.End)
                {
                    matchFound = true;
                    break;
                }
            }
            return matchFound;
        }

        /// <summary>
        /// Determines whether the marker is the position is the beginning of a comment (&lt;!--)
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="position">The position.</param>
        /// <returns>
        /// 	<c>true</c> if [is comment beginning] [the specified text]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsCommentBeginning(string text, int position)
        {
            int commentMarkerPosition = position - 3; // "<" + "!--" = 4 "-3" is a zero index check
            // True when position is on the last '-' of "<!--": position 3 in "<!--x" checks
            // characters 0 to 3. A position past the end of the string throws from Substring.
            return commentMarkerPosition >= 0 && text.Substring(commentMarkerPosition, 4).Equals("<!--");
        }
    }
}
