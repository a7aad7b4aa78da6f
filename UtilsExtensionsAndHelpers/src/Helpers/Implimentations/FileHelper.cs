/*
 * Reads text files line by line, handing either each raw line or each run of lines ending at a
 * marker line to a caller's callback, and creates a file's parent directory on demand. The shorter
 * overloads fill in zero skipped lines and the FeedbackProvider property, which falls back to
 * Console.WriteLine while no delegate is set; status and error messages go through that provider.
 */
using System;
using System.IO;

namespace UtilsExtensionsAndHelpers.Helpers.Implimentations
{
    public class FileHelper : IFileHelper
    {
        private Action<string> _feedbackProvider;
        public Action<string> FeedbackProvider
        {
            get { return _feedbackProvider ?? Console.WriteLine; }
            set { _feedbackProvider = value; }
        }

        public void EnsureParentDirExists(string fileName)
        {
            try
            {
                var fi = new FileInfo(fileName);
                // Errors such as an invalid path are reported through FeedbackProvider and
                // swallowed, so callers get no signal when the directory was not created.
                if (!fi.Directory.Exists)
                    Directory.CreateDirectory(fi.DirectoryName);
            }
            catch (Exception ex)
            {
                FeedbackProvider(ex.Message);
            }
        }

        public void ReadThroghFile(string filePath, string endingMarker, Action<string> action)
        {
            ReadThroghFile(filePath, 0, endingMarker, action, FeedbackProvider);
        }

        public void ReadThroghFile(string filePath, int beingLinesToSkip, string endingMarker, Action<string> action)
        {
            ReadThroghFile(filePath, beingLinesToSkip, endingMarker, action, FeedbackProvider);
        }

        public void ReadThroghFile(string filePath, int beingLinesToSkip,  string endingMarker, Action<string> action, Action<string> feedbackProvider)
        {
            using (var file = new StreamReader(filePath))
            {
                feedbackProvider("Reading through: " + filePath);
                var line = string.Empty;
                var row = string.Empty;

                // Skipped lines are read and discarded first; if the file is shorter, ReadLine
                // returns null and the main loop runs zero times.
                for (int i = 0; i < beingLinesToSkip; i++)
                    file.ReadLine();
                
                while ((line = file.ReadLine()) != null)
                {
                    // Lines are joined with no separator, so "a" then "b;" with marker ";" reach
                    // action as "ab;". Lines after the last marker line are never passed to
                    // action.
                    row += line;
                    if (!line.Contains(endingMarker))
                        continue;
                    action(row);
                    row = string.Empty;
                }
            }
        }

        public void ReadThroghFileByLine(string filePath, Action<string> action)
        {
            ReadThroghFileByLine(filePath, 0, action, FeedbackProvider);
        }

        public void ReadThroghFileByLine(string filePath, int beingLinesToSkip, Action<string> action)
        {
            ReadThroghFileByLine(filePath, beingLinesToSkip, action, FeedbackProvider);
        }

        public void ReadThroghFileByLine(string filePath, int beingLinesToSkip, Action<string> action, Action<string> feedbackProvider)
        {
            using (var file = new StreamReader(filePath))
            {
                feedbackProvider("Reading through: " + filePath);
                var line = string.Empty;

                for (int i = 0; i < beingLinesToSkip; i++)
                    file.ReadLine();

                while ((line = file.ReadLine()) != null)
                {
                    action(line);
                }
            }
        }
    }
}
