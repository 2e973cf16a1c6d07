// Stand-in for the Funq IoC container that ServiceStack ships (not served on NuGet here).
using System;
using System.Collections.Generic;

namespace Funq
{
    public class Container
    {
        readonly Dictionary<Type, Func<Container, object>> factories = new Dictionary<Type, Func<Container, object>>();
        readonly Dictionary<Tuple<Type, string>, Func<Container, object>> named = new Dictionary<Tuple<Type, string>, Func<Container, object>>();

        public void Register<T>(T instance)
        {
            factories[typeof(T)] = c => instance;
        }

        public void Register<T>(string name, T instance)
        {
            named[Tuple.Create(typeof(T), name)] = c => instance;
        }

        /// <summary>Each named resolve calls the factory.</summary>
        public void Register<T>(string name, Func<Container, T> factory)
        {
            // The factory runs on every named resolve here, whereas ServiceStack's Funq reuses one
            // instance per container by default.
            named[Tuple.Create(typeof(T), name)] = c => factory(c);
        }

        public T TryResolveNamed<T>(string name)
        {
            Func<Container, object> factory;
            return named.TryGetValue(Tuple.Create(typeof(T), name), out factory) ? (T)factory(this) : default(T);
        }

        /// <summary>Each Resolve of the type gives a new instance with its properties autowired.</summary>
        public void RegisterAutoWiredType(Type type)
        {
            factories[type] = c =>
            {
                var instance = Activator.CreateInstance(type);
                c.AutoWire(instance);
                return instance;
            };
        }

        public T Resolve<T>()
        {
            object o = TryResolve(typeof(T));
            if (o == null)
                throw new InvalidOperationException("Required dependency of type " + typeof(T).Name + " could not be resolved.");
            return (T)o;
        }

        public T TryResolve<T>()
        {
            return (T)TryResolve(typeof(T));
        }

        public object TryResolve(Type type)
        {
            Func<Container, object> factory;
            return factories.TryGetValue(type, out factory) ? factory(this) : null;
        }

        /// <summary>Sets each public writable property of instance whose type is registered.</summary>
        public void AutoWire(object instance)
        {
            foreach (var p in instance.GetType().GetProperties())
            {
                if (p.CanWrite && p.GetIndexParameters().Length == 0 && factories.ContainsKey(p.PropertyType))
                    p.SetValue(instance, TryResolve(p.PropertyType));
            }
        }
    }
}
