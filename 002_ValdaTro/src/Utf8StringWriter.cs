using System.IO;
using System.Text;

namespace ValdaTro
{
    public class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// Only the encoding named in the XML declaration changes; the text is still a .NET string.
        /// </summary>
        public override Encoding Encoding  // override to get utf8 in xml
        {
            get { return Encoding.UTF8; }
        }
    }
}
