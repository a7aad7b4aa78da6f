using UtilsExtensionsAndHelpers.Utils;

namespace UtilsExtensionsAndHelpers.Demo
{
    partial class Program
    {
        /// <summary>
        /// Binds the repository and the controller, which is given the factory's shared
        /// repository when it is built.
        /// </summary>
        private static IObjectFactory LoadObjectFactory()
        {
            var objectFactory = new UtilsExtensionsAndHelpers.Utils.Implimentations.ObjectFactory();
            objectFactory.Bind<IDashboardRepository>(() => new DashboardRepository());
            objectFactory.Bind<IDashboardController>(() => new DashboardController(objectFactory.Instance<IDashboardRepository>()));
            return objectFactory;
        }
    }
}
