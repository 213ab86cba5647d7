namespace Jalnotec.Pim.Features.EnvironmentVariables;

public readonly struct EnvironmentVariableHelper(GetEnvironmentVariableByName? getter = null) : IEquatable<EnvironmentVariableHelper>
{
    private readonly GetEnvironmentVariableByName? environmentVariableGetter = getter;

    /// <summary>
    /// A default-constructed struct has no getter and falls back to the real process environment.
    /// </summary>
    private GetEnvironmentVariableByName getEnvironmentVariableByName => environmentVariableGetter ?? Environment.GetEnvironmentVariable;

    /// <remarks>
    /// <para>note, <see cref="bool.TryParse"/> ignores leading and trailing whitespace when parsing value</para>
    /// </remarks>
    public bool GetBoolValueOrFallback(string key,
                                       bool   fallback)
    {
        string value = GetEnvironmentValue(key);

        // Only "true" or "false", in any case, parse. Values such as "1" or "yes" give the
        // fallback.
        return !string.IsNullOrWhiteSpace(value) && bool.TryParse(value,
                                                                  out bool actual)
                   ? actual
                   : fallback;
    }

    /// <summary>
    /// attempts to get an Enum Value from case insensitive parsing
    /// </summary>
    /// <param name="fallback">a default, not weird, value</param>
    /// <returns>TEnum from <see cref="EnvironmentVariableHelper.getEnvironmentVariableByName"/></returns>
    public TEnum GetEnumValueOrFallback<TEnum>(string key,
                                               TEnum   fallback) where TEnum : struct =>
        Enum.TryParse(GetEnvironmentValue(key),
                      true,
                      out TEnum @enum)
            ? @enum
            : fallback;

    /// <summary>
    /// A missing variable becomes an empty string, so the parse helpers fall back rather than
    /// throw.
    /// </summary>
    public string GetEnvironmentValue(string key) => getEnvironmentVariableByName(key) ?? string.Empty;

    /// <summary>
    /// get's an environment variable as an <see cref="int"/>, with a fallback value
    /// </summary>
    public int GetIntValueOrFallback(string key,
                                     int    fallback) =>
        int.TryParse(GetEnvironmentValue(key),
                     out int actual)
            ? actual
            : fallback;

    /// <summary>
    /// gets a string value or fallback
    /// </summary>
    public string GetStringValueOrFallback(string key,
                                           string fallback)
    {
        string environmentValue = GetEnvironmentValue(key);

        // Whitespace-only values count as unset and return the fallback.
        return environmentValue.Length != 0 && !string.IsNullOrWhiteSpace(environmentValue)
                   ? environmentValue
                   : fallback;
    }

    /// <inheritdoc cref="object.Equals(object)"/>
    public override bool Equals(object? obj) => base.Equals(obj);

    /// <inheritdoc cref="object.GetHashCode"/>
    public override int GetHashCode() => getEnvironmentVariableByName.GetHashCode();

    /// <inheritdoc cref="IEquatable{T}.Equals(T)"/>
    public bool Equals(EnvironmentVariableHelper other) => Equals(environmentVariableGetter, other.environmentVariableGetter);

    /// <inheritdoc cref="EqualityComparer"/>
    public static bool operator ==(EnvironmentVariableHelper left,
                                   EnvironmentVariableHelper right) =>
        left.Equals(right);

    /// <inheritdoc cref="IEqualityComparer"/>
    public static bool operator !=(EnvironmentVariableHelper left,
                                   EnvironmentVariableHelper right) =>
        !(left == right);
}
