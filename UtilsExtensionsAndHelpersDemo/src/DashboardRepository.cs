/*
 * Repository that returns a fixed confirmation message and holds no state.
 */
namespace UtilsExtensionsAndHelpers.Demo
{
    public class DashboardRepository : IDashboardRepository
    {
        public string GetMessage()
        {
            return "Dependency Injection was successful.";
        }
    }
}
