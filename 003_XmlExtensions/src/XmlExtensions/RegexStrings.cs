namespace XmlExtensions
{
    internal static class RegexStrings
    {
        /// <summary>
        /// Gets a regular expression string that matches a tag of the specified element with any namespace prefix:
        /// an opening or empty tag followed by whitespace (attributes or <c>/&gt;</c>), a plain opening tag, or a closing tag.
        /// <b>Note:</b> <paramref name="element" /> must not contain the <c>&lt;</c>, <c>&gt;</c> or the namespace prefix.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <returns>The element as a regular expression string.</returns>
        public static string GetEndElementRegex(string element)
        {
            // Branches are tried in order: a tag with attributes, or with whitespace before "/>",
            // matches the first one, and its lazy ".*?" ends at the first '>'. The element text
            // goes into the pattern as regex syntax.
            return
                // Empty element <cat />
                @"<(?# prefix)(?:[A-Za-z0-9]+:)?" + element + @"(?# empty element)\s.*?>" +
                // Or element <cat>
                "|<(?# prefix)(?:[A-Za-z0-9]+:)?" + element + ">" +
                // Or end element </cat>
                "|</(?# prefix)(?:[A-Za-z0-9]+:)?" + element + ">";
        }
    }
}
