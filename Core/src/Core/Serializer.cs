using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Velbezo
{
    public class Serializer
    {
        public static void Serialize<T>(string fileName, T obj)
        {
            // Uses the runtime type of obj rather than T, so a derived object is written with all
            // of its members.
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (StreamWriter stream = new StreamWriter(fileName))
            {
                serializer.Serialize(stream, obj);
            }
        }
        /// <summary>
        /// Reads an XML file into T. A missing file, malformed XML or a null result all produce a
        /// new T instead of an exception, so callers always get an object.
        /// </summary>
        public static T Deserialize<T>(string fileName) where T : new()
        {
            T obj;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (StreamReader reader = new StreamReader(fileName))
                using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    obj = (T)serializer.Deserialize(xmlReader);
                }
                if (obj != null)
                    return obj;
                // default(T) is non-null only for value types; for reference types such as
                // SystemData a new empty instance is returned.
                return default(T) != null ? default(T) : new T();
            }
            catch (Exception)
            {
                return default(T) != null ? default(T) : new T();
            }
        }
    }
}
