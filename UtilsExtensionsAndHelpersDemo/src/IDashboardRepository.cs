/*
 * Contract for the data source that supplies DashboardController's message text.
 */
namespace UtilsExtensionsAndHelpers.Demo
{
    public interface IDashboardRepository
    {
        string GetMessage();
    }
}
