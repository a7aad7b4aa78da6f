/*
 * Converts objects to and from XML with XmlSerializer, working on UTF-8 strings, XElement values
 * or files. Each method catches its own exceptions, reports the message through FeedbackProvider
 * (Console.WriteLine when none is set) and returns null or default(T) instead of throwing, so
 * callers must check the result. File methods first use FileHelper to create the parent directory,
 * and the UTF-8 helpers move between strings and bytes.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Xml.Linq;

namespace UtilsExtensionsAndHelpers.Helpers.Implimentations
{
    public class SerializationHelper : ISerializationHelper
    {
        private Action<string> _feedbackProvider;

        public Action<string> FeedbackProvider
        {
            get { return _feedbackProvider ?? Console.WriteLine; }
            set { _feedbackProvider = value; }
        }

        public string Serialize(object model)
        {
            string rv = null;
            MemoryStream memStrm = null;
            XmlTextWriter writer = null;
            try
            {
                memStrm = new MemoryStream();
                writer = new XmlTextWriter(memStrm, Encoding.UTF8);
                // The serializer is built from the runtime type, so a derived instance is written
                // with its own members; a null model throws here and yields a null result.
                var xmlSer = new XmlSerializer(model.GetType());
                xmlSer.Serialize(writer, model);
                rv = UTF8ByteArrayToString(memStrm.ToArray());
                // Starting at the first '<' drops anything, such as a byte-order mark, that
                // precedes the XML.
                rv = rv.Substring(rv.IndexOf("<"), rv.LastIndexOf(">"));
            }
            catch (Exception ex)
            {
                FeedbackProvider.Invoke(ex.Message);
            }
            finally
            {
                if (memStrm != null)
                    memStrm.Dispose();
                if (writer != null)
                    writer.Close();
            }
            return rv;
        }

        /// <summary>
        /// The file is written only after serialization succeeds, so a failure is reported and
        /// leaves the file as it was.
        /// </summary>
        public void SerializeToFile(object model, string fileName)
        {
            var fileHelper = new FileHelper();
            fileHelper.EnsureParentDirExists(fileName);
            var sw = new StreamWriter(new MemoryStream());
            try
            {
                var xmlSer = new XmlSerializer(model.GetType());
                xmlSer.Serialize(sw, model);
                // Flush pushes the writer's buffered text into the MemoryStream; without it the
                // bytes copied below could be incomplete.
                sw.Flush();
                File.WriteAllBytes(fileName, ((MemoryStream)sw.BaseStream).ToArray());
            }
            catch (Exception ex)
            {
                FeedbackProvider.Invoke(ex.Message);
            }
            finally
            {
                sw.Dispose();
            }
        }

        public T Deserialize<T>(string xmlSerializedObject)
        {
            var rv = default(T);
            MemoryStream stream = null;
            try
            {
                var xmlSer = new XmlSerializer(typeof(T));
                // A null string fails in GetBytes, which is caught, so default(T) is returned.
                stream = new MemoryStream(StringToUTF8ByteArray(xmlSerializedObject));
                rv = (T)xmlSer.Deserialize(stream);
            }
            catch (Exception ex)
            {
                FeedbackProvider.Invoke(ex.Message);
            }
            finally
            {
                if (stream != null)
                    stream.Dispose();
            }
            return rv;
        }

        public T Deserialize<T>( XElement xmlSerializedObject)
        {
            return Deserialize<T>(xmlSerializedObject.ToString());
        }

        public T DeserializeFromFile<T>(string fileName)
        {
            var fileHelper = new FileHelper();
            fileHelper.EnsureParentDirExists(fileName);
            var rv = default(T);
            // OpenOrCreate creates a missing file empty instead of throwing; reading that empty
            // stream then fails, is reported, and default(T) is returned.
            var fileStream = new FileStream(fileName, FileMode.OpenOrCreate);
            try
            {
                var xmlSer = new XmlSerializer(typeof(T));
                rv = (T)xmlSer.Deserialize(fileStream);
            }
            catch (Exception ex)
            {
                FeedbackProvider.Invoke(ex.Message);
            }
            finally
            {
                fileStream.Dispose();
            }
            return rv;
        }

        public string UTF8ByteArrayToString(Byte[] characters)
        {

            var encoding = new UTF8Encoding();
            return encoding.GetString(characters);

        }

        public Byte[] StringToUTF8ByteArray(string pXmlString)
        {

            var encoding = new UTF8Encoding();
            return encoding.GetBytes(pXmlString);

        }
    }
}
