/*
 * Gathers build and runtime details: the build date, branch, hash and number from the assembly,
 * captured when an instance is created, and BuildInfoAttribute pairs, read once per type.
 * Initialize reads two settings from the environment. EnvironmentInfo merges processor and bitness
 * facts with the attribute pairs into one dictionary. DebugEnvironmentVariables uses
 * DisplayEnvironmentVariables as a switch to dump every process variable through an exception.
 */
namespace Jalnotec.Pim.Features.EnvironmentVariables;

/// <summary>
/// Just a Poco that holds the <see cref="BuildInfoAttribute"/>s as well as extra information in a dictionary
/// </summary>
public sealed class BuildInfo : IEnvironmentVariables
{
    private const string                              BUILD_INFO       = nameof(BUILD_INFO);
    private readonly     DateTime                     buildDate        = typeof(BuildInfo).Assembly.GetDateTime();
    private readonly     string                       buildGitBranch   = typeof(BuildInfo).Assembly.GetGitBranch();
    private readonly     string                       buildGitHash     = typeof(BuildInfo).Assembly.GetGitHash();
    private readonly     string                       buildNumber      = typeof(BuildInfo).Assembly.GetBuildNumber();
    private              bool                         isDebugBuild;
    internal const       bool                         IsReleaseBuild   = true;
    private              bool                         displayEnvironmentVariables;

    /// <summary>
    /// ToDictionary here uses the default case-sensitive comparer and throws when the type is first
    /// used if two BuildInfoAttribute entries share a key.
    /// </summary>
    private static readonly Dictionary<string, object> BuildInfoAttributes = typeof(BuildInfo)
                                                                             .Assembly.GetCustomAttributes(false)
                                                                             .OfType<BuildInfoAttribute>()
                                                                             .ToDictionary(o => o.Key, o => (object)o.Value);

    /// <summary>
    /// helpful for debugging locally, raw build information read from the environment
    /// </summary>
    public string BuildInformation { get; private set; } = string.Empty;

    public DateTime DateUtc => buildDate;

    public bool DisplayEnvironmentVariables
    {
        get => displayEnvironmentVariables;
        internal set => displayEnvironmentVariables = value;
    }

    public string GitBranch => buildGitBranch;

    public string GitHash => buildGitHash;

    public bool IsDebugConfiguration
    {
        get => isDebugBuild;
        internal set => isDebugBuild = value;
    }

    public string BuildNumber => buildNumber;

    /// <summary>
    /// Concat followed by ToDictionary throws if an attribute key equals one of the system keys
    /// such as ProcessorCount, since duplicate keys are not merged.
    /// </summary>
    public static IDictionary<string, object> EnvironmentInfo() =>
        GetSystemInformation().Concat(BuildInfoAttributes).ToDictionary(o => o.Key, o => o.Value);

    public void Initialize(EnvironmentVariableHelper helper)
    {
        displayEnvironmentVariables = helper.GetBoolValueOrFallback("DISPLAY_ENVIRONMENT_VARIABLES", false);
        BuildInformation            = helper.GetEnvironmentValue(BUILD_INFO);
    }

    /// <summary>
    /// we optionally output all Environment Variables for debugging purposes
    /// </summary>
    internal void DebugEnvironmentVariables()
    {
        if (!DisplayEnvironmentVariables)
            return;

        // Variables are sorted by name and written as "KEY=value", each preceded by a newline, so
        // the message lists the whole process environment.
        var errorMessage =
            $"{Environment.NewLine}{string.Join(Environment.NewLine, Environment.GetEnvironmentVariables().OfType<System.Collections.DictionaryEntry>().OrderBy(o => o.Key).Select(o => $"{o.Key}={o.Value}"))}";

        // Raising the listing as an exception means execution stops here when the flag is true,
        // unless the caller catches ArgumentException.
        throw new ArgumentException(errorMessage);
    }

    private static Dictionary<string, object> GetSystemInformation() =>
        new()
        {
            { nameof(Environment.ProcessorCount), Environment.ProcessorCount },
            { nameof(Environment.Is64BitOperatingSystem), Environment.Is64BitOperatingSystem },
            { nameof(Environment.Is64BitProcess), Environment.Is64BitProcess }
        };
}
