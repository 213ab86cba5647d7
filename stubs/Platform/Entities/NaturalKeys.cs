// Stand-in for the commerce platform (see README): the natural-key attribute and its reader.
using System.Reflection;

namespace Jalnotec.Data.Extensions;

/// <summary>Marks a property as part of the entity's natural key, at the given position.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NaturalKeyAttribute(int order) : Attribute
{
    public int Order { get; } = order;
}

public static class TypeExtensions
{
    /// <summary>The natural-key properties of the type, in key order.</summary>
    public static IEnumerable<PropertyInfo> NaturalKeys(this Type type) =>
        type.GetProperties()
            .Select(o => (Property: o, Key: o.GetCustomAttribute<NaturalKeyAttribute>()))
            .Where(o => o.Key != null)
            .OrderBy(o => o.Key!.Order)
            .Select(o => o.Property);
}
