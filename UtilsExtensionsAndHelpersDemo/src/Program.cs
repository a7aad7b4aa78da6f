/*
 * Resolves a controller through a lazily loaded object factory, prints its message, then waits for
 * Enter.
 */
using System;
using UtilsExtensionsAndHelpers.Utils;

namespace UtilsExtensionsAndHelpers.Demo
{
    partial class Program
    {
        private static IObjectFactory _objectFactory;

        static void Main(string[] args)
        {
            // Type.GetType returns null if this name isn't found in this assembly or the core
            // library.
            var type = Type.GetType("UtilsExtensionsAndHelpers.Demo.IDashboardController");
            IController dashBoardController = ObjectFactory.Instance<IController>(type);
            var message = dashBoardController.GetMessage();
            Console.WriteLine(message);
            Console.ReadLine();
        }

        protected static IObjectFactory ObjectFactory
        {
            // Loaded on first access, then reused.
            get { return _objectFactory ?? (_objectFactory = LoadObjectFactory()); }
        }
    }
}
