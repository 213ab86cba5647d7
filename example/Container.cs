using System.Collections;
using System.Reflection;
using Jalnotec.Core.Interfaces.Dependency;

namespace Jalnotec.Pim.Example;

/// <summary>
/// Builds a postprocessor and its dependencies the way the platform's container does: every class
/// of the given assemblies that carries a lifetime marker is registered under its interfaces;
/// ISingletonLifetime gives one instance per container, anything else a new one per resolution; a
/// concrete class is built through its widest constructor, public or not.
/// </summary>
public sealed class Container
{
    private static readonly Type[] Markers = [typeof(IDependency), typeof(ISingletonLifetime), typeof(ITransientLifetime)];

    private readonly Dictionary<Type, List<Type>> implementations = [];
    private readonly Dictionary<Type, object> singletons = [];

    public Container(params Assembly[] assemblies)
    {
        foreach (var type in assemblies.SelectMany(o => o.GetTypes()).Where(o => o is { IsClass: true, IsAbstract: false } && Markers.Any(m => m.IsAssignableFrom(o))))
        {
            foreach (var service in type.GetInterfaces().Where(o => !Markers.Contains(o)).Append(type))
            {
                (implementations.TryGetValue(service, out var list) ? list : implementations[service] = []).Add(type);
            }
        }
    }

    /// <summary>Registers an instance the start made, such as a settings group.</summary>
    public void Add<TService>(TService instance)
        where TService : notnull => singletons[typeof(TService)] = instance;

    /// <summary>All classes carrying the given attribute, for finding a postprocessor by name.</summary>
    public IEnumerable<Type> TypesWith<TAttribute>()
        where TAttribute : Attribute => implementations.Keys.Where(o => o.IsClass && o.GetCustomAttribute<TAttribute>() is not null);

    public object Resolve(Type type)
    {
        if (singletons.TryGetValue(type, out var registered))
        {
            return registered;
        }

        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
        {
            var itemType = type.GetGenericArguments()[0];
            var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
            foreach (var implementation in implementations.GetValueOrDefault(itemType) ?? [])
            {
                items.Add(Build(implementation));
            }

            return items;
        }

        var candidates = implementations.GetValueOrDefault(type);
        if (type.IsInterface || type.IsAbstract)
        {
            return candidates is [var single] ? Build(single) : throw new InvalidOperationException($"{type} has {candidates?.Count ?? 0} implementations.");
        }

        return Build(type);
    }

    private object Build(Type type)
    {
        if (singletons.TryGetValue(type, out var existing))
        {
            return existing;
        }

        var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .OrderByDescending(o => o.GetParameters().Length).First();
        var arguments = constructor.GetParameters()
            .Select(o => o.HasDefaultValue && !CanResolve(o.ParameterType) ? o.DefaultValue : Resolve(o.ParameterType)).ToArray();
        var instance = constructor.Invoke(arguments);
        if (typeof(ISingletonLifetime).IsAssignableFrom(type))
        {
            singletons[type] = instance;
        }

        return instance;
    }

    private bool CanResolve(Type type) => singletons.ContainsKey(type) || implementations.ContainsKey(type);
}
