using XmlExtensions;
using Xunit;

namespace Tests.XmlExtensionsTests
{
    public class XmlFormatLibTests
    {
        [Fact]
        public void PrettyXml_IndentsNestedElements()
        {
            var pretty = XmlFormatLib.PrettyXml("<a><b>1</b></a>");
            Assert.Contains("\n", pretty);
            Assert.Contains("<b>1</b>", pretty);
        }
    }
}
