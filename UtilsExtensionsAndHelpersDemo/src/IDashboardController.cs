namespace UtilsExtensionsAndHelpers.Demo
{
    /// <summary>
    /// Key that Main asks the factory for by name; the factory binds it to DashboardController.
    /// </summary>
    public interface IDashboardController
    {
        string GetMessage();
    }
}
