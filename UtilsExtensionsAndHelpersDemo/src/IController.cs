/*
 * Contract for any controller that can produce a message string.
 */
namespace UtilsExtensionsAndHelpers.Demo
{
    public interface IController
    {
        string GetMessage();
    }
}
