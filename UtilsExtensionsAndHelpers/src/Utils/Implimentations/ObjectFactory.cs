/*
 * Maps types to constructor delegates, each stored in a ClassInfo keyed by Type; binding again
 * replaces the entry. Instance methods build an object on first request and reuse it, New methods
 * call the delegate each time, and list methods key on IList<T>. File-backed bindings deserialize
 * a file and reuse it until a refresh period passes.
 */
using System;
using System.Collections.Generic;
using UtilsExtensionsAndHelpers.Helpers;
using UtilsExtensionsAndHelpers.Helpers.Implimentations;

namespace UtilsExtensionsAndHelpers.Utils.Implimentations {
    public class ObjectFactory : IObjectFactory {
        /// <summary>
        /// Reading Instance calls Constructor once and caches it; a null result isn't cached, so
        /// the next read calls Constructor again.
        /// </summary>
        protected class ClassInfo {
            private object _instance;
            public Func<object> Constructor { get; set; }
            public object Instance {
                get { return _instance ?? (_instance = Constructor()); }
                set { _instance = value; }
            }
        }

        protected class FileBackedInfo<T> {
            private static ISerializationHelper _serializationHelper = new SerializationHelper();
            public string FilePath { get; set; }
            public int RefreshRateInMinutes { get; set; }
            public DateTime LastReadTime { get; set; }
            public string PreviousMd5FileHash { get; set; }
            public T Instance { get; set; }
            public T GetInstance() {
                // LastReadTime starts as DateTime.MinValue, so with a nonnegative rate the first
                // call reads; with rate 10 and a read at 12:00, a call at 12:05 returns the cached
                // object and one at 12:10 rereads.
                var reReadRequried = LastReadTime.AddMinutes(RefreshRateInMinutes) <= DateTime.Now;
                if (reReadRequried)
                {
                    Instance = _serializationHelper.DeserializeFromFile<T>(FilePath);
                    LastReadTime = DateTime.Now;
                }
                return Instance;
            }
        }

        protected Dictionary<Type, ClassInfo> _bindings = new Dictionary<Type, ClassInfo>();

        /// <summary>
        /// Type.GetType gives null for an unresolved name, and ContainsKey then throws
        /// ArgumentNullException.
        /// </summary>
        public TInterface Instance<TInterface>(string typeName) { return Instance<TInterface>(Type.GetType(typeName)); }
        public TInterface Instance<TInterface>(Type type) {
            // Unbound types yield default(TInterface), null for reference types.
            if (!Exists(type)) return default(TInterface); // Could Also Throw Exception
            // Cached on the ClassInfo, so later calls return the same object until Bind replaces
            // the entry.
            return (TInterface)(_bindings[type].Instance ?? (_bindings[type].Instance = _bindings[type].Constructor()));
        }
        
        public TInterface Instance<TInterface>() {
            var type = typeof(TInterface);
            return Instance<TInterface>(type);
        }

        public IEnumerable<TInterface> InstanceList<TInterface>() {
            // Lists must be bound under IList<TInterface> exactly, not IEnumerable<TInterface>.
            var type = typeof(IList<TInterface>);
            if (!Exists(type)) return null; // Returns null because Interfaces cant have constructors
            return (IList<TInterface>)(_bindings[type].Instance ?? (_bindings[type].Instance = _bindings[type].Constructor()));
        }

        public TInterface New<TInterface>(string typeName) { return New<TInterface>(Type.GetType(typeName)); }
        public TInterface New<TInterface>(Type type) {
            if (Exists(type))
                return (TInterface)_bindings[type].Constructor();
            return default(TInterface);
        }

        public TInterface New<TInterface>() {
            var type = typeof(TInterface);
            return New<TInterface>(type);
        }

        public IEnumerable<TInterface> NewList<TInterface>() {
            var type = typeof(IList<TInterface>);
            if (Exists(type)) return (IList<TInterface>)_bindings[type].Constructor();
            else return null;
        }

        public void Bind<TInterface>(Func<object> constructor) {
            var type = typeof(TInterface);
            Bind(type, constructor);
        }

        public void Bind(Type type, Func<object> constructor) {
            // Replacing a binding drops its cached object, so the next Instance call builds anew.
            if (_bindings.ContainsKey(type)) _bindings.Remove(type);
            _bindings.Add(type, new ClassInfo { Constructor = constructor });
        }

        protected bool Exists(Type type) { return _bindings.ContainsKey(type); }

        public void BindFileBackedPersistable<TInterface>(string filePath, int refreshRateInMinutes) { BindFileBackedPersistable(typeof(TInterface), filePath, refreshRateInMinutes); }
        /// <summary>
        /// The constructor hands out the file's object, read again once the refresh rate has passed.
        /// </summary>
        public void BindFileBackedPersistable(Type type, string filePath, int refreshRateInMinutes) {
            // The type is known only at run time, hence reflection plus dynamic member access.
            dynamic fileBackedInfo = Activator.CreateInstance(typeof(FileBackedInfo<>).MakeGenericType(type));
            fileBackedInfo.FilePath = filePath;
            fileBackedInfo.RefreshRateInMinutes = refreshRateInMinutes;
            // The lambda captures this one wrapper, so its state persists; New passes through
            // GetInstance every time, while Instance caches the first result in ClassInfo.
            Bind(type, () => fileBackedInfo.GetInstance());
        }
    }
}
