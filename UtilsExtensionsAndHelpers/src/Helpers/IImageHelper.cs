/*
 * Contract: a settable string callback and two string-to-byte-array methods.
 */
using System;

namespace UtilsExtensionsAndHelpers.Helpers
{
    public interface IImageHelper
    {
        Action<string> FeedbackProvider { get; set; }
        byte[] ImageUrlToBytes(string url);
        byte[] LocalImageUrlToBytes(String path);
    }
}
