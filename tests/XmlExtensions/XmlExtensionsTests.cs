using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using XmlExtensions;
using Xunit;

namespace Tests.XmlExtensionsTests
{
    public class Person
    {
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class XmlExtensionsTests
    {
        /// <summary>
        /// Two-space indentation and \n line ends. Positions in the tests are derived from this
        /// text with IndexOf.
        /// </summary>
        private const string Doc = "<?xml version=\"1.0\"?>\n<root>\n  <a x=\"1\">\n    <b>t</b>\n  </a>\n  <c/>\n</root>";

        [Fact]
        public void FormatsAndChecksXml()
        {
            // CRLF is normalized so the test passes with either line ending.
            Assert.Equal("<r>\n\t<a>1</a>\n</r>", XmlFormatLib.PrettyXml("<r><a>1</a></r>").Replace("\r\n", "\n"));
            Assert.StartsWith("<?xml", XmlFormatLib.PrettyXml("<r/>", false));
            Assert.Equal("<r>\n  <a />\n</r>", XmlFormatLib.FormatXml("<r><a/></r>").Replace("\r\n", "\n"));
            // Malformed input comes back unchanged.
            Assert.Equal("<r><a", XmlFormatLib.FormatXml("<r><a"));
            Assert.True(XmlFormatLib.IsXml(Doc));
            Assert.False(XmlFormatLib.IsXml("<r>"));
            Assert.Equal("\n<root/>", XmlFormatLib.RemoveXmlDeclaration("<?xml version=\"1.0\"?>\n<root/>"));
            Assert.Equal("a", XmlFormatLib.RemoveAttributes("<a x=\"1\">"));
        }

        [Fact]
        public async Task SerializesAndDeserializes()
        {
            var xml = SuperXmlSerializer.SerializeToString(new Person { Name = "Ján", Age = 42 });
            Assert.Equal("Ján", SuperXmlSerializer.Deserialize<Person>(xml).Name);
            Assert.Equal(42, (await SuperXmlSerializer.DeserializeAsync<Person>(xml)).Age);
        }

        [Fact]
        public void FindsElements()
        {
            int a = Doc.IndexOf("<a ");
            // FindEndElement points at </a>; the closing end position is 4 further, the length of
            // </a>.
            Assert.Equal(Doc.IndexOf("</a>"), XmlElementPositions.FindEndElement(Doc, "a", a));
            Assert.Equal(Doc.IndexOf("</a>") + 4, XmlElementPositions.FindClosingElementEndPosition(Doc, "a", a));
            Assert.Equal("a x=\"1\"", XmlElementPositions.GetElementName(a, Doc));
            Assert.True(XmlElementPositions.ContainsElement("c", Doc));
            Assert.False(XmlElementPositions.ContainsElement("d", Doc));
            Assert.Equal("t", XmlElementPositions.GetElement("root/a/b", Doc).InnerText);
            Assert.Equal(2, XmlElementPositions.GetLeadingWhitespaceCount(Doc, "a"));
            Assert.StartsWith("  <a x=\"1\">", XmlNodes.GetNode(Doc, "a"));
            var block = XmlElementPositions.GetElementBlockPosition(Doc, a, false);
            Assert.Equal(a, block.Start);
            Assert.Equal(Doc.IndexOf("</a>") + 4, block.End);
        }

        [Fact]
        public void FindEndElement_DoesNotTakeLongerNameEndingWithElement()
        {
            // Index 12 is </b>. The <ab /> at 6 ends with b but must not be taken as its end.
            Assert.Equal(12, XmlElementPositions.FindEndElement("<x><b><ab /></b></x>", "b", 3));
        }

        [Fact]
        public void BlockFromClosingTag_SkipsLongerNamesAndEmptyElements()
        {
            const string text = "<r><item><itemList /><item /></item></r>";
            // Start 3 is the outer <item>. <itemList /> and <item /> are skipped while matching
            // </item>.
            Assert.Equal(3, XmlElementPositions.GetElementBlockPosition(text, text.IndexOf("</item>"), false).Start);
            Assert.StartsWith("    <item>", XmlNodes.GetNode("<r>\n  <itemList />\n    <item>x</item>\n</r>", "item"));
        }

        [Fact]
        public void Example_CommentsOutAskedElementNotLongerNamedOne()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<root><itemList/><item>x</item></root>");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XmlExtensionsExample.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + file + "\" item") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                // Output is read before WaitForExit so a full pipe buffer cannot block the child.
                Assert.Contains("<!--<item>x</item>-->", p.StandardOutput.ReadToEnd());
                p.WaitForExit();
            }
            File.Delete(file);
        }

        [Fact]
        public void XPathBuilder_ReadsMultiDigitIndex()
        {
            // *12 turns into a descendant index, and both digits are kept.
            Assert.Equal("//*[local-name()='root']/descendant::*[12]", XmlElementPositions.XPathBuilder(new[] { "root", "*12" }));
        }

        [Fact]
        public void GetElementBlockPosition_WithPaddingWithoutCrLf()
        {
            int b = Doc.IndexOf("<b>");
            // With padding, Start moves back to the preceding line break. Without one it stays at
            // the tag, and with CRLF it lands on the \r.
            Assert.Equal(Doc.LastIndexOf('\n', b), XmlElementPositions.GetElementBlockPosition(Doc, b, true).Start);
            Assert.Equal(3, XmlElementPositions.GetElementBlockPosition("<x><b>1</b></x>", 3, true).Start);
            var crlf = Doc.Replace("\n", "\r\n");
            b = crlf.IndexOf("<b>");
            Assert.Equal(crlf.LastIndexOf("\r\n", b), XmlElementPositions.GetElementBlockPosition(crlf, b, true).Start);
        }

        [Fact]
        public void Comments()
        {
            const string text = "<a><!--<b/>--><c/></a>";
            // <!--<b/>--> is 11 characters from 3, so End 14 is just past it.
            Assert.Equal(3, XmlElementPositions.GetCommentPositions(text)[0].Start);
            Assert.Equal(14, XmlElementPositions.GetCommentPositions(text)[0].End);
            Assert.True(XmlElementPositions.IsComment(text, 7));
            // Index 14 is the first character after the comment.
            Assert.False(XmlElementPositions.IsComment(text, 14));
            Assert.True(XmlElementPositions.IsCommentBeginning(text, 6));

            // Wraps the range 3 to 7, the four characters of <b/>.
            var commented = XmlFormatLib.CommentElements("<a><b/><c/></a>", 3, 7);
            Assert.Equal("<a><!--<b/>--><c/></a>", commented);
            Assert.Equal("<a><b/><c/></a>", XmlFormatLib.UnCommentElements(commented, 8));
            Assert.Equal("<a><c/></a>", XmlFormatLib.RemoveCommentedElements(text));
            // With true the comment becomes 11 spaces so later positions do not move.
            Assert.Equal("<a>           <c/></a>", XmlFormatLib.RemoveCommentedElements(text, true));
            // Markers become spaces: 4 for the opening marker and 3 for the closing one.
            Assert.Equal("<a>    <b/>   <c/></a>", XmlFormatLib.RemoveCommentTags(text, true));
            Assert.Equal("x<!--y-->", XmlFormatLib.UnEscapeComments(XmlFormatLib.EscapeComments("x<!--y-->")));
            Assert.Equal("<a><b nil=\"true\"/></a>", XmlFormatLib.RemoveCommentTags("<a><!--<b xsi:nil=\"true\"/>--></a>", false, removeXsi: true));
        }
    }
}
