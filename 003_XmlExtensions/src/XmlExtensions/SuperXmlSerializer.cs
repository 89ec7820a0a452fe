/*
 * Converts between objects and XML strings with XmlSerializer. Deserialize reads a string into T,
 * and DeserializeAsync runs that same call on a thread-pool task. SerializeToString writes an
 * object out as text.
 */
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace XmlExtensions
{
    public class SuperXmlSerializer
    {
        public static T Deserialize<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            StringReader stringReader = new StringReader(xml);
            return (T)serializer.Deserialize(stringReader);
        }

        public static async Task<T> DeserializeAsync<T>(string xml)
        {
            return await Task.Run(() => Deserialize<T>(xml));
        }

        public static string SerializeToString(object o)
        {
            // Uses the runtime type rather than a declared one, so a null argument throws here.
            var serializer = new XmlSerializer(o.GetType());
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, o);
                return writer.ToString();
            }
        }
    }
}
