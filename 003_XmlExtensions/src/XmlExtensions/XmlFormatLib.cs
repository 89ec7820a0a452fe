using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace XmlExtensions
{
    public class XmlFormatLib
    {
        #region Public Methods and Operators

        /// <summary>
        /// XML formatting with indentation.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <returns>The formatted XML.</returns>
        public static string FormatXml(string xml)
        {
            try
            {
                // XDocument.ToString leaves out the XML declaration.
                XDocument doc = XDocument.Parse(xml);
                return doc.ToString();
            }
            catch (Exception)
            {
                // Callers cannot tell formatted output from a failed parse.
                return xml; // Return unformatted XML if parsing error occurs.
            }
        }

        /// <summary>
        /// Pretty print and xml string with indentation and no XML declaration.
        /// </summary>
        /// <param name="xml">The xml.</param>
        /// <returns>The formatted Xml.</returns>
        public static string PrettyXml(string xml)
        {
            return PrettyXml(xml, true);
        }

        /// <summary>
        /// Pretty print and xml string with indentation.
        /// </summary>
        /// <param name="xml">The xml.</param>
        /// <param name="omitXmlDeclaration">if set to <c>true</c> [omit XML declaration].</param>
        /// <returns></returns>
        public static string PrettyXml(string xml, bool omitXmlDeclaration)
        {
            var sb = new StringBuilder();
            // Unlike FormatXml, malformed input throws here.
            XElement element = XElement.Parse(xml);
            // Because the writer targets a StringBuilder, the declaration, when kept, names
            // UTF-16.
            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = omitXmlDeclaration,
                Indent = true,
                NewLineOnAttributes = false,
                IndentChars = "\t",
                CheckCharacters = true
            };
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                element.Save(writer);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Determines whether the specified XML is XML. Must have root element.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <returns>
        /// 	<c>true</c> if the specified XML is XML; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsXml(string xml)
        {
            try
            {
                // LoadXml needs exactly one root element; any exception, including from empty or
                // null input, gives false.
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Inserts the comment tags ("<c>&lt;!--</c>" and "<c>--&gt;</c>") at the start position and end position.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="startPosition">The starting position.</param>
        /// <param name="endPosition">The ending position.</param>
        /// <returns></returns>
        public static string InsertCommentTags(string text, int startPosition, int endPosition)
        {
            // The second insert works on text already 4 characters longer, so endPosition must
            // include that shift. Example: "<a/>" with 0 and 8 gives "<!--<a/>-->".
            return text.Insert(startPosition, "<!--").Insert(endPosition, "-->");
        }

        /// <summary>
        /// Removes all commented XML.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        public static string RemoveCommentedElements(string input)
        {
            // The leading "\s*" also takes the whitespace and line break before each comment, so a
            // commented line disappears entirely.
            var regexToRemove = new Regex(@"\s*<!--[\s\S]*?-->");
            return regexToRemove.Replace(input, String.Empty);
        }

        /// <summary>
        /// Removes all commented xml, including comments (<c>&lt;!--</c> and <c>--&gt;</c>). Spaces are put in the comment's place to preserve the character count.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="keepSpacing">if set to <c>true</c> [keep spacing].</param>
        /// <returns></returns>
        public static string RemoveCommentedElements(string input, bool keepSpacing)
        {
            if (!keepSpacing)
            {
                return RemoveCommentedElements(input);
            }

            var regexToRemove = new Regex(@"\s*<!--[\s\S]*?-->");
            MatchCollection matches = regexToRemove.Matches(input);
            if (matches.Count > 0)
            {
                // Each replacement is as long as its match, so later match indexes taken from the
                // original input stay valid.
                foreach (Match m in matches)
                {
                    int start = m.Index;
                    int length = m.Length;
                    string value = m.Value;

                    // Just put spaces in the placehoulder
                    for (int i = 0; i <= value.Length - 1; i++)
                    {
                        // '\n' is kept so that line count and line starts stay the same; '\r'
                        // becomes a space.
                        if (value[i] != '\n')
                        {
                            value = value.Remove(i, 1).Insert(i, " ");
                        }
                    }

                    input = input.Remove(start, length).Insert(start, value);
                }
            }
            return input;
        }

        /// <summary>
        /// Removes the comment tags from the input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="padResult">if set to <c>true</c> adds padding for the results, so the character count will be the same.</param>
        /// <param name="removeXsi">if set to <c>true</c> [remove XSI].</param>
        /// <returns></returns>
        public static string RemoveCommentTags(string input, bool padResult = false, bool removeXsi = false)
        {
            Regex regex = new Regex("<!--|-->", RegexOptions.Singleline);
            MatchCollection matches = regex.Matches(input);
            string space = " ";

            string outputString = input;
            // Replace swaps every occurrence in the string at once, so later matches of the same
            // marker find nothing new.
            foreach (Match match in matches)
            {
                Regex regex2 = new Regex("<!--|-->", RegexOptions.Singleline);
                string replacementValue = regex2.Replace(match.ToString(),
                                                         x => !padResult
                                                                  ? string.Empty
                                                                  : space.PadRight(x.ToString().Length, ' '));
                outputString = outputString.Replace(match.ToString(), replacementValue);
            }

            if (removeXsi)
            {
                // Removes "xsi:" everywhere, including attribute values and text.
                outputString = outputString.Replace("xsi:", "");
            }

            return outputString;
        }

        /// <summary>
        /// Gets the element without attributes.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns></returns>
        public static string RemoveAttributes(string element)
        {
            // Takes the first run without whitespace or angle brackets: "cat a='1'>" gives "cat".
            // No match gives an empty string.
            var m = Regex.Match(element, @"([^\s<>]+)");
            return m.Groups[0].Value;
        }

        /// <summary>
        /// Escapes the comments.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static string EscapeComments(string text)
        {
            // Each marker becomes asterisks of the same length, so positions after it do not move.
            return text.Replace("<!--", @"****")
                       .Replace("-->", @"***");
        }

        /// <summary>
        /// UnEscapes the comments.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static string UnEscapeComments(string text)
        {
            // "****" must be replaced first; otherwise its first three asterisks would become
            // "-->".
            return text.Replace(@"****", "<!--")
                       .Replace(@"***", "-->");
        }

        /// <summary>
        /// Removes the XML declaration if present.
        /// </summary>
        /// <param name="text">The xml.</param>
        /// <param name="keepSpacing">if set to <c>true</c> [keep spacing].</param>
        /// <returns></returns>
        public static string RemoveXmlDeclaration(string text, bool keepSpacing = false)
        {
            // Without Singleline, ".*?" keeps the match on one line.
            MatchCollection matchCollection = Regex.Matches(text, @"<\?xml.*?\?>");
            if (keepSpacing)
            {
                foreach (Match match in matchCollection)
                {
                    text = text.Remove(match.Index, match.Length);
                    // Same-length padding keeps the indexes of later matches valid.
                    text = text.Insert(match.Index, " ".PadRight(match.Groups[0].Length));
                }
            }
            else
            {
                text = Regex.Replace(text, @"<\?xml.*?\?>", "");
            }

            return text;
        }

        /// <summary>
        /// Comments the elements.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <returns></returns>
        public static string CommentElements(string xml, int start, int end)
        {
            string xmlToComment = xml.Substring(start, end - start);
            string escapedXml = EscapeComments(xmlToComment);
            string replaceXml = xml.Remove(start, xmlToComment.Length).Insert(start, escapedXml);

            // Escaping keeps the length, so charCount is 0, and the +4 covers the "<!--" inserted
            // before "-->". Example: with start 2 and end 10, "-->" goes at 14, after original
            // character 9.
            int charCount = xmlToComment.Length - escapedXml.Length;
            return InsertCommentTags(replaceXml, start, (end - charCount) + 4);
        }

        /// <summary>
        /// UnComments the elements.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <param name="start">The start.</param>
        public static string UnCommentElements(string xml, int start)
        {
            // start must lie inside a comment: the nearest "<!--" at or before it and "-->" at or
            // after it are used.
            int startPosit = xml.LastIndexOf("<!--", start);
            int endPosit = xml.IndexOf("-->", start) + "-->".Length;
            // Tags are removed first, then escaped inner markers are restored, so a restored inner
            // marker is not removed too.
            string uncommented = UnEscapeComments(RemoveCommentTags(xml.Substring(startPosit, endPosit - startPosit)));
            return xml.Remove(startPosit, endPosit - startPosit).Insert(startPosit, uncommented);
        }
        #endregion
    }


}
