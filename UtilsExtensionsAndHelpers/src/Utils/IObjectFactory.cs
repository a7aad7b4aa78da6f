/*
 * Factory contract keyed by type: Bind registers a constructor delegate, Instance methods return
 * the object kept for a binding, New methods return what the delegate builds, and the List forms
 * do the same for lists.
 */
using System;
using System.Collections.Generic;

namespace UtilsExtensionsAndHelpers.Utils {
    
    public interface IObjectFactory {
        TInterface Instance<TInterface>(Type type);
        TInterface Instance<TInterface>(string typeName);
        TInterface Instance<TInterface>();

        IEnumerable<TInterface> InstanceList<TInterface>();

        TInterface New<TInterface>(Type type);
        TInterface New<TInterface>(string typeName);
        TInterface New<TInterface>();

        IEnumerable<TInterface> NewList<TInterface>();

        void Bind<TInterface>(Func<object> constructor);
        void Bind(Type type, Func<object> constructor);
    }
}
