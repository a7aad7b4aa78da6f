/*
 * Checks ObjectFactory: Instance caches one object per binding while New calls the factory
 * delegate each time. Lookups by generic type, by Type and by assembly-qualified name reach the
 * same binding, and unbound types yield null. The file-backed facts write Settings with
 * SerializationHelper and show whether New rereads the file, depending on the refresh rate. One
 * fact runs the demo assembly's entry point with redirected console streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UtilsExtensionsAndHelpers.Demo;
using UtilsExtensionsAndHelpers.Helpers;
using UtilsExtensionsAndHelpers.Helpers.Implimentations;
using UtilsExtensionsAndHelpers.Utils.Implimentations;
using Xunit;

namespace UtilsExtensionsAndHelpers.Tests
{
    /// <summary>
    /// Written to the settings file and read back from it; Name and Size show which write the
    /// factory returned.
    /// </summary>
    public class Settings
    {
        public string Name { get; set; }
        public int Size { get; set; }
    }

    public class ObjectFactoryTests
    {
        [Fact]
        public void DemoPrintsThatDependencyInjectionWorked()
        {
            var output = new StringWriter();
            var previousIn = Console.In;
            var previousOut = Console.Out;
            // An empty reader makes any console read in the demo reach end of input instead of
            // waiting.
            Console.SetIn(new StringReader(""));
            Console.SetOut(output);
            try
            {
                // The outer array carries the empty string array as the single argument to the
                // entry point.
                typeof(IController).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Restored in finally so that a throwing entry point doesn't leave later tests
                // writing into this StringWriter.
                Console.SetIn(previousIn);
                Console.SetOut(previousOut);
            }
            Assert.Contains("Dependency Injection was successful." + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void InstanceIsSharedAndNewIsFresh()
        {
            var factory = new ObjectFactory();
            factory.Bind<IFileHelper>(() => new FileHelper());
            // The list binding returns a one-element list, which Assert.Single below relies on.
            factory.Bind<IList<IFileHelper>>(() => new List<IFileHelper> { new FileHelper() });
            var typeName = typeof(IFileHelper).AssemblyQualifiedName;

            var shared = factory.Instance<IFileHelper>();
            Assert.IsType<FileHelper>(shared);
            // Instance returns the cached object whether it is looked up by generic type, Type or
            // name.
            Assert.Same(shared, factory.Instance<IFileHelper>(typeof(IFileHelper)));
            Assert.Same(shared, factory.Instance<IFileHelper>(typeName));
            Assert.NotSame(shared, factory.New<IFileHelper>());
            Assert.NotSame(factory.New<IFileHelper>(typeName), factory.New<IFileHelper>(typeof(IFileHelper)));

            Assert.Same(factory.InstanceList<IFileHelper>(), factory.InstanceList<IFileHelper>());
            Assert.NotSame(factory.NewList<IFileHelper>(), factory.NewList<IFileHelper>());
            Assert.Single(factory.NewList<IFileHelper>());

            // Binding the type again replaces the cached instance, so Instance now returns a
            // different object.
            factory.Bind<IFileHelper>(() => new FileHelper());
            Assert.NotSame(shared, factory.Instance<IFileHelper>());
        }

        [Fact]
        public void UnboundTypesGiveNull()
        {
            var factory = new ObjectFactory();
            // Without a binding, each lookup returns null rather than throwing.
            Assert.Null(factory.Instance<IImageHelper>());
            Assert.Null(factory.New<IImageHelper>(typeof(IImageHelper)));
            Assert.Null(factory.InstanceList<IImageHelper>());
            Assert.Null(factory.NewList<IImageHelper>());
            // A name that doesn't resolve to a type throws ArgumentNullException instead.
            Assert.Throws<ArgumentNullException>(() => factory.Instance<IImageHelper>("No.Such.Type"));
        }

        [Fact]
        public void FileBackedBindingRereadsTheFileOnceTheRefreshRateHasPassed()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.xml");
            var serializationHelper = new SerializationHelper();
            serializationHelper.SerializeToFile(new Settings { Name = "first", Size = 1 }, path);
            var factory = new ObjectFactory();
            // With a refresh rate of 0, the New after the rewrite reads the file again and picks
            // up both Name and Size.
            factory.BindFileBackedPersistable<Settings>(path, 0);

            Assert.Equal("first", factory.New<Settings>().Name);
            serializationHelper.SerializeToFile(new Settings { Name = "second", Size = 2 }, path);
            var reread = factory.New<Settings>();
            Assert.Equal("second", reread.Name);
            Assert.Equal(2, reread.Size);
        }

        [Fact]
        public void FileBackedBindingKeepsItsReadWithinTheRefreshRate()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.xml");
            var serializationHelper = new SerializationHelper();
            serializationHelper.SerializeToFile(new Settings { Name = "first" }, path);
            var factory = new ObjectFactory();
            // Uses the Type overload with a rate of 60. Both New calls fall within it, so the
            // second still returns the first read despite the rewrite.
            factory.BindFileBackedPersistable(typeof(Settings), path, 60);

            Assert.Equal("first", factory.New<Settings>().Name);
            serializationHelper.SerializeToFile(new Settings { Name = "second" }, path);
            Assert.Equal("first", factory.New<Settings>().Name);
        }
    }
}
