using System;
using System.IO;
using System.Text.RegularExpressions;
using XmlExtensions;

namespace XmlExtensionsExample
{
    /// <summary>
    /// Príklad knižnice XmlExtensions: vypíše XML súbor naformátovaný a potom s prvým výskytom elementu zakomentovaným.
    /// Použitie: mono XmlExtensionsExample.exe subor.xml element
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The exit code is 0 on success and 1 for missing arguments, invalid XML or a missing
            // element.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Použitie: XmlExtensionsExample.exe <subor.xml> <element>");
                return 1;
            }

            string xml = File.ReadAllText(args[0]);
            if (!XmlFormatLib.IsXml(xml))
            {
                Console.Error.WriteLine("Súbor nie je platné XML.");
                return 1;
            }

            string pretty = XmlFormatLib.PrettyXml(xml);
            Console.WriteLine(pretty);
            Console.WriteLine();

            // Searches the formatted text, since that is what the block positions index into.
            // Requiring whitespace, / or > after the name keeps <item from matching <items, and
            // Escape keeps dots in the name literal.
            Match first = Regex.Match(pretty, "<" + Regex.Escape(args[1]) + @"[\s/>]");
            int start = first.Success ? first.Index : -1;
            // If either check fails, the element is reported as missing.
            if (start < 0 || !XmlElementPositions.ContainsElement(args[1], pretty))
            {
                Console.Error.WriteLine("Element '{0}' sa v súbore nenachádza.", args[1]);
                return 1;
            }

            Position block = XmlElementPositions.GetElementBlockPosition(pretty, start, false);
            Console.WriteLine(XmlFormatLib.CommentElements(pretty, block.Start, block.End));
            return 0;
        }
    }
}
