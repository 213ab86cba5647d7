namespace Jalnotec.Pim;

/// <summary>
/// Helper class that exposes the <see cref="Attribute"/> Data to the entire <see cref="Assembly"/>
/// </summary>
/// <remarks>
/// because this Helper is extremely limited in current features, <see cref="AttributeUsageAttribute.AllowMultiple">Allow Multiple</see> is set to true,
/// which allows the full use of any properties needed. If we ever need to expand this tool further, this is the exact location to do so
/// </remarks>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class BuildInfoAttribute : Attribute
{
    public BuildInfoAttribute(string key, string value)
    {
        // Null is rejected so lookups into the build-info dictionaries never meet a null key or
        // value.
        Key   = key ?? throw new ArgumentNullException(nameof(key));
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Key { get; }

    public string Value { get; }
}

/// <summary>
/// implementation that contains all known Build Information
/// </summary>
internal static class BuildInfoProvider
{
    internal const string HttpHeaderPrefix = "PimClient";

    /// <summary>
    /// Built once per process from the assembly-level attributes. ToDictionary throws if two
    /// attributes share a key, and here "Branch" and "branch" count as the same key.
    /// </summary>
    internal static readonly Dictionary<string, string> BuildInfoAttributes = typeof(BuildInfoProvider)
                                                                              .Assembly.GetCustomAttributes(false)
                                                                              .OfType<BuildInfoAttribute>()
                                                                              .ToArray()
                                                                              .ToDictionary(o => o.Key,
                                                                                            o => o.Value,
                                                                                            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The prefix is joined directly with no separator, so this yields "PimClientSyncCapabilities".
    /// </summary>
    internal static string HttpHeaderSyncClientCapabilities = PrefixHeader("SyncCapabilities");

    internal static string PrefixHeader(string header) => HttpHeaderPrefix + header;
}
