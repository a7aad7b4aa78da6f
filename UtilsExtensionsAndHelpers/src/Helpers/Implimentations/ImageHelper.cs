/*
 * Loads image bytes either by downloading a URL with WebClient or by reading a local file in full.
 * Download errors are reported through FeedbackProvider, which defaults to Console.WriteLine, and
 * then rethrown to the caller.
 */
using System;
using System.IO;
using System.Net;

namespace UtilsExtensionsAndHelpers.Helpers.Implimentations
{
    public class ImageHelper : IImageHelper
    {
        private Action<string> _feedbackProvider;

        public Action<string> FeedbackProvider
        {
            get { return _feedbackProvider ?? Console.WriteLine; }
            set { _feedbackProvider = value; }
        }

        public byte[] ImageUrlToBytes(string url)
        {
            byte[] imageBytes = null;
            var client = new WebClient();
            try
            {
                imageBytes = client.DownloadData(url);
            }
            catch (Exception ex)
            {
                FeedbackProvider(ex.Message);
                throw;
            }
            finally
            {
                client.Dispose();
            }
            return imageBytes;
        }
        public byte[] LocalImageUrlToBytes(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            long imageFileLength = fileInfo.Length;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                BinaryReader br = new BinaryReader(fs);
                // The length comes from FileInfo before the file is opened, and it must fit the
                // int cast for ReadBytes.
                return br.ReadBytes((int)imageFileLength);
            }
        }
    }
}
