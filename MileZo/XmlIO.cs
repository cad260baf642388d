/*
 * Reads and writes a whole object of type T as an XML file using XmlSerializer. Each method closes
 * its file stream in finally, whether or not serialization throws.
 */
using System.IO;
using System.Xml.Serialization;

namespace MileZo
{
    public static class XmlIO
    {
        //´ÓxmlÎÄ¼þ¶ÁÈ¡³öÊµÀý
        public static T Open<T>(string filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            // FileMode.Open requires the file to already exist and throws otherwise.
            FileStream file = new FileStream(filename, FileMode.Open);
            try
            {
                return (T)serializer.Deserialize(file);
            }
            finally
            {
                file.Close();
            }
        }

        //½«Ä³¸öÊµÀý¶ÔÏóÐ´³öÎªxmlÎÄ¼þ
        public static void Save<T>(string filename, T obj)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            // FileMode.Create truncates any existing file before the object is written.
            FileStream file = new FileStream(filename, FileMode.Create);
            try
            {
                serializer.Serialize(file, obj);
            }
            finally
            {
                file.Close();
            }
        }
    }
}
