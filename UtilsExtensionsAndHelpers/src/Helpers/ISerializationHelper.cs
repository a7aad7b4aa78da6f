/*
 * Contract for XML-style serialization of objects to strings and files, generic deserialization
 * from a string, XElement or file, UTF-8 byte conversions and a string callback.
 */
using System;
using System.Xml.Linq;

namespace UtilsExtensionsAndHelpers.Helpers
{
    public interface ISerializationHelper
    {
        Action<string> FeedbackProvider { get; set; }
        string Serialize(object model);
        void SerializeToFile(object model, string fileName);
        T Deserialize<T>(string xmlSerializedObject);
        T Deserialize<T>(XElement xmlSerializedObject);
        T DeserializeFromFile<T>(string fileName);
        string UTF8ByteArrayToString(byte[] characters);
        byte[] StringToUTF8ByteArray(string pXmlString);
    }
}
