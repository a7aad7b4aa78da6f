/*
 * Contract for walking a file at a path and handing strings to a caller's Action<string>, split by
 * an ending marker or by line, optionally skipping leading lines, with a settable or per-call
 * string feedback callback and a parent-directory helper.
 */
using System;

namespace UtilsExtensionsAndHelpers.Helpers
{
    public interface IFileHelper
    {
        Action<string> FeedbackProvider { get; set; }
        void EnsureParentDirExists(string fileName);
        void ReadThroghFile(string filePath, string endingMarker, Action<string> action);
        void ReadThroghFile(string filePath, int beingLinesToSkip, string endingMarker, Action<string> action);
        void ReadThroghFile(string filePath, int beingLinesToSkip, string endingMarker, Action<string> action, Action<string> feedbackProvider);
        void ReadThroghFileByLine(string filePath, Action<string> action);
        void ReadThroghFileByLine(string filePath, int beingLinesToSkip, Action<string> action);
        void ReadThroghFileByLine(string filePath, int beingLinesToSkip, Action<string> action, Action<string> feedbackProvider);
    }
}
