/*
 * Exercises the file, serialization and image helpers against a temporary folder and a local HTTP
 * listener. Each helper's FeedbackProvider is pointed at _feedback, so a test can count the
 * messages a helper reports on failure and check that successful calls report none. xUnit builds a
 * new instance for each test, so every test gets its own folder and feedback list, and Dispose
 * deletes the folder with its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using UtilsExtensionsAndHelpers.Helpers.Implimentations;
using Xunit;

namespace UtilsExtensionsAndHelpers.Tests
{
    public class HelperTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly List<string> _feedback = new List<string>();

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void FileHelperReadsLinesAfterSkippingAndRecordsClosedByAMarker()
        {
            var path = Path.Combine(_folder, "lines.txt");
            // Skipping 2 lines drops "header" and "skip", and the blank line is still passed on as
            // an empty string.
            File.WriteAllText(path, "header\nskip\na\n\nb;\nc\nd;\ntrailing");
            var fileHelper = new FileHelper { FeedbackProvider = _feedback.Add };

            var lines = new List<string>();
            fileHelper.ReadThroghFileByLine(path, 2, lines.Add);
            Assert.Equal(new[] { "a", "", "b;", "c", "d;", "trailing" }, lines);
            // The first feedback message names the file being read.
            Assert.Equal("Reading through: " + path, _feedback[0]);

            var records = new List<string>();
            // Lines are joined without a separator until one ends with ";": "a", "" and "b;" give
            // "ab;", and the unterminated "trailing" yields no record.
            fileHelper.ReadThroghFile(path, 2, ";", records.Add);
            Assert.Equal(new[] { "ab;", "cd;" }, records);
        }

        [Fact]
        public void FileHelperMakesTheParentFolder()
        {
            var path = Path.Combine(_folder, "new", "sub", "file.txt");
            // Both missing levels, "new" and "sub", are created.
            new FileHelper().EnsureParentDirExists(path);
            Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
        }

        [Fact]
        public void SerializationHelperRoundTrips()
        {
            var serializationHelper = new SerializationHelper { FeedbackProvider = _feedback.Add };
            var xml = serializationHelper.Serialize(new Settings { Name = "ä name", Size = 3 });
            Assert.StartsWith("<?xml", xml);
            Assert.EndsWith("</Settings>", xml);
            Assert.Equal("ä name", serializationHelper.Deserialize<Settings>(xml).Name);
            Assert.Equal(3, serializationHelper.Deserialize<Settings>(XElement.Parse(xml)).Size);

            var path = Path.Combine(_folder, "xml", "settings.xml");
            serializationHelper.SerializeToFile(new Settings { Name = "file" }, path);
            Assert.Equal("file", serializationHelper.DeserializeFromFile<Settings>(path).Name);

            Assert.Equal(new byte[] { 0xC3, 0xA4 }, serializationHelper.StringToUTF8ByteArray("ä"));
            Assert.Equal("ä", serializationHelper.UTF8ByteArrayToString(new byte[] { 0xC3, 0xA4 }));
            // Successful round trips and byte conversions report nothing.
            Assert.Empty(_feedback);
        }

        [Fact]
        public void SerializationHelperReportsMalformedXmlAndFailedSaves()
        {
            var serializationHelper = new SerializationHelper { FeedbackProvider = _feedback.Add };
            Assert.Null(serializationHelper.Deserialize<Settings>("<Settings><Name>"));
            Assert.Null(serializationHelper.DeserializeFromFile<Settings>(Path.Combine(_folder, "missing.xml")));
            // Malformed XML and a missing file each return null and report one message.
            Assert.Equal(2, _feedback.Count);

            // A model the serializer cannot handle is reported and leaves the saved file as it was.
            var path = Path.Combine(_folder, "settings.xml");
            serializationHelper.SerializeToFile(new Settings { Name = "kept" }, path);
            serializationHelper.SerializeToFile(new { Name = "lost" }, path);
            Assert.Equal(3, _feedback.Count);
            Assert.Equal("kept", serializationHelper.DeserializeFromFile<Settings>(path).Name);
        }

        [Fact]
        public void ImageHelperReadsBytesFromAFileAndAUrl()
        {
            var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0, 255 };
            var path = Path.Combine(_folder, "image.png");
            File.WriteAllBytes(path, bytes);
            var imageHelper = new ImageHelper { FeedbackProvider = _feedback.Add };
            Assert.Equal(bytes, imageHelper.LocalImageUrlToBytes(path));

            // Binding port 0 yields a free port number; the probe is stopped so that HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(() =>
                {
                    // Exactly two requests are answered, one for each ImageUrlToBytes call below.
                    for (var i = 0; i < 2; i++)
                    {
                        var context = listener.GetContext();
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/image.png" ? 200 : 404;
                        // The body is written for a 404 too, so the failure below comes from the
                        // status code, not from an empty response.
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });

                Assert.Equal(bytes, imageHelper.ImageUrlToBytes(prefix + "image.png"));
                Assert.Throws<WebException>(() => imageHelper.ImageUrlToBytes(prefix + "missing.png"));
                // Across the file read, the download and the failed download, exactly one feedback
                // message is expected.
                Assert.Single(_feedback);
            }
        }
    }
}
