/*
 * Round-trips objects through XML text with XmlSerializer. Deserialize<T> reads a string into T,
 * and SerializeToString writes an object by its runtime type. Each call builds a fresh serializer,
 * and neither method catches errors, so malformed XML or a type that cannot be serialized throws
 * to the caller.
 */
using System.IO;
using System.Xml.Serialization;

namespace ValdaTro
{
    public class SuperXmlSerializer
    {
        public static T Deserialize<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Primitive XML serializer wrapper.
        /// </summary>
        /// <param name="o">Serialized object.</param>
        /// <returns>XML string</returns>
        public static string SerializeToString(object o)
        {
            using (var writer = new StringWriter())
            {
                var serializer = new XmlSerializer(o.GetType());
                serializer.Serialize(writer, o);
                return writer.ToString();
            }
        }
    }
}
