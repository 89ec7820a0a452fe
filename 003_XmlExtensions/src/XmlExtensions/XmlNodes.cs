/*
 * Finds the first element anywhere in the document whose local name matches, whatever its
 * namespace prefix. Returns its outer XML with every line ending in a newline, or an empty string
 * when nothing matches.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace XmlExtensions
{
    public static class XmlNodes
    {
        public static string GetNode(string xml, string nodeName)
        {
            int leadingWhitespaceCount = XmlElementPositions.GetLeadingWhitespaceCount(xml, nodeName);

            var xmlDoc = new XmlDocument { PreserveWhitespace = true };
            xmlDoc.LoadXml(xml);
            XmlNode node = xmlDoc.SelectSingleNode(string.Format("//*[local-name()='{0}']", nodeName));
            if (node == null)
            {
                return string.Empty;
            }
            var nodeLines = Regex.Split(node.OuterXml, "\r\n|\r|\n");
            // Only the first line gets padding from the computed count; for example, a count of 4
            // turns "<a>" into "    <a>".
            nodeLines[0] = nodeLines[0].PadLeft(nodeLines[0].Length + leadingWhitespaceCount, ' ');
            var sb = new StringBuilder();
            foreach (var l in nodeLines)
            {
                sb.AppendLine(l);
            }
            return sb.ToString();
        }
    }
}
