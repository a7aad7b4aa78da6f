/*
 * Controller that answers GetMessage by delegating to the repository passed to its constructor, so
 * the message text comes entirely from that repository.
 */
namespace UtilsExtensionsAndHelpers.Demo
{
    public class DashboardController : IDashboardController, IController
    {
        private IDashboardRepository _dashboardRepository;

        public DashboardController(IDashboardRepository dashboardRepository)
        {
            _dashboardRepository = dashboardRepository;
        }

        public string GetMessage()
        {
            return _dashboardRepository.GetMessage();
        }
    }
}
