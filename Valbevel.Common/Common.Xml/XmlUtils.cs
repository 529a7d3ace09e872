/*
 * Null input gives null and null or empty text gives default(T), so neither method throws on
 * missing data. Otherwise each call builds its own XmlSerializer.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Valbevel.Common.Xml
{
    /// <summary>
    /// Serializes objects to XML strings and back through XmlSerializer.
    /// </summary>
    public static class XmlUtils
    {
        public static string SerializeToXml<T>(T value)
        {
            if (value == null)
            {
                return null;
            }

            // Serializes by the runtime type, so an object passed as its base type keeps its
            // derived members. Deserializing, by contrast, uses typeof(T).
            var serializer = new XmlSerializer(value.GetType());
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T DeserializeFromXml<T>(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return default;
            }

            var serializer = new XmlSerializer(typeof(T));
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
