// Stand-in for Captain of Industry (Mafi), written for MyAirshipMod: the dependency resolver that builds the
// [GlobalDependency] classes of the game and of the loaded mods from the registered services, and game events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Mafi
{
    public enum RegistrationMode { AsSelf, AsEverything }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalDependencyAttribute : Attribute
    {
        public GlobalDependencyAttribute(RegistrationMode mode) { Mode = mode; }
        public RegistrationMode Mode { get; }
    }

    public sealed class DependencyResolverBuilder
    {
        private readonly List<object> m_instances = new List<object>();

        public void RegisterInstance(object instance) => m_instances.Add(instance);

        /// <summary>Builds the resolver, then creates every [GlobalDependency] class of the given assemblies.</summary>
        public DependencyResolver BuildAndCreateGlobalDependencies(params Assembly[] assemblies)
        {
            var resolver = new DependencyResolver();
            foreach (object instance in m_instances) resolver.Register(instance);
            Type[] globals = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.GetCustomAttribute<GlobalDependencyAttribute>() != null).ToArray();
            resolver.SetGlobalDependencies(globals);
            foreach (Type t in globals) resolver.Resolve(t);
            return resolver;
        }
    }

    public sealed class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();
        private Type[] m_globals = Array.Empty<Type>();

        internal void SetGlobalDependencies(Type[] globals) => m_globals = globals;

        internal void Register(object instance)
        {
            m_instances[instance.GetType()] = instance;
            foreach (Type iface in instance.GetType().GetInterfaces()) m_instances.TryAdd(iface, instance);
            m_instances[typeof(DependencyResolver)] = this;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (type == typeof(DependencyResolver)) return this;
            if (m_instances.TryGetValue(type, out object existing)) return existing;
            Type impl = m_globals.FirstOrDefault(t => type.IsAssignableFrom(t))
                ?? throw new InvalidOperationException("No dependency registered for " + type.FullName);
            if (m_instances.TryGetValue(impl, out existing)) return existing;
            object created = Instantiate(impl);
            Register(created);
            return created;
        }

        /// <summary>Creates a class, resolving each constructor parameter.</summary>
        private object Instantiate(Type type)
        {
            ConstructorInfo ctor = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(c => c.GetParameters().Length).First();
            return ctor.Invoke(ctor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }
    }

    public sealed class AllImplementationsOf<T> where T : class
    {
        public AllImplementationsOf(IEnumerable<T> implementations) { Implementations = implementations.ToArray(); }
        public IReadOnlyList<T> Implementations { get; }
    }

    public interface IEvent<T>
    {
        void AddNonSaveable<TOwner>(TOwner owner, Action<T> action) where TOwner : class;
    }

    public sealed class Event<T> : IEvent<T>
    {
        private readonly List<Action<T>> m_handlers = new List<Action<T>>();
        public void AddNonSaveable<TOwner>(TOwner owner, Action<T> action) where TOwner : class => m_handlers.Add(action);
        public void Invoke(T value)
        {
            foreach (Action<T> handler in m_handlers.ToArray()) handler(value);
        }
    }
}
