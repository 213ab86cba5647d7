using System.Threading.Tasks;

namespace Jalnotec.Pim.Features.EnvironmentVariables;

/// <summary>
/// Helper class for loading environment variables from centralized files found along the path of <see cref="StartDirectory" />
/// (by default <see cref="DefaultDirectory" />)
/// </summary>
/// <remarks>
/// <see cref="SetEnvironmentVariables" /> is virtual, so other file formats can be supported by overriding it
/// </remarks>
public class EnvironmentVariableLoader(string environmentFilename = EnvironmentVariableLoader.DefaultTestEnvironmentFilename, DirectoryInfo? startDirectory = null)
{
    public const string DefaultTestEnvironmentFilename = "local.env";
    private static readonly DirectoryInfo DefaultDirectory = new(AppDomain.CurrentDomain.BaseDirectory);
    public string EnvironmentFilename { get; } = environmentFilename;
    public DirectoryInfo StartDirectory { get; } = startDirectory ?? DefaultDirectory;


    /// <summary>
    /// Environment values from local/test files that this class is responsible for loading
    /// </summary>
    private readonly Dictionary<string, string> environmentVariables = new(capacity: 100);

    /// <summary>
    /// Loads every environment file found from the root down to <see cref="StartDirectory" />, making it possible to run a test project
    /// with an environment file in it's location or in a common root which can be used for all downstream projects
    /// </summary>
    /// <remarks>
    /// feature additionally supports string expansion of environmental variables<br/>
    /// a pipeline can still implement it's own .Net runtime configuration (<c>runtimeconfig.json</c>) that will override this
    /// </remarks>
    public virtual async Task<Dictionary<string, string>> SetEnvironmentVariables()
    {
        DirectoryInfo currentDirectory = StartDirectory;

        // Results are cached after the first load that finds any value. If no file had entries,
        // the next call searches again.
        if(environmentVariables.Count is not 0 || !currentDirectory.Exists)
            return environmentVariables;

        // Rebuilding the path segment by segment visits the root first and the start directory
        // last. Files closer to the start directory therefore overwrite values from files nearer
        // the root. A trailing separator is trimmed first, or its empty last segment would make
        // the path rooted again and read the root's file last.
        string[] segments = currentDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar, StringSplitOptions.None);
        string segmentPath = string.Empty;
        foreach(string s in segments)
        {
            segmentPath = Path.Combine(segmentPath, $"{s}{Path.DirectorySeparatorChar}");
            var environmentFile = new FileInfo(Path.Combine(segmentPath, EnvironmentFilename));

            if(!environmentFile.Exists)
                continue;

            using var fileStream = environmentFile.OpenRead();
            using var reader     = new StreamReader(fileStream);
            while(!reader.EndOfStream)
            {
                var line = await reader.ReadLineAsync();

                if(line is null)
                    continue;

                // Any '#' cuts off the rest of the line, including a '#' inside a value.
                int commentIndex = line.IndexOf("#", StringComparison.OrdinalIgnoreCase);

                if(commentIndex is 0) //# is a comment line
                    continue;

                if(commentIndex > 0)
                    line = line[..commentIndex];

                int indexOfDelimiter = line.IndexOf("=", StringComparison.OrdinalIgnoreCase);

                // Lines with no '=' or with an empty name before it are skipped.
                if(indexOfDelimiter < 1) //= is our delim
                    continue;

                string setting                   = line[..indexOfDelimiter].Trim();
                string value                     = line[(indexOfDelimiter + 1)..].Trim();
                // A "$NAME" reference to the variable itself is replaced with its current process
                // value. For example, PATH=$PATH;x appends to the existing PATH.
                var    environmentVariableLookup = $"${setting}";

                if(value.ContainsCaseInsensitive(environmentVariableLookup))
                {
                    value = value.ReplaceCaseInsensitive(environmentVariableLookup,
                                                         Environment.GetEnvironmentVariable(setting) ?? string.Empty);
                }

                // The value is set for this process only, so it does not persist after exit.
                Environment.SetEnvironmentVariable(setting, value, EnvironmentVariableTarget.Process);
                environmentVariables[setting] = value;
            }
        }

        return environmentVariables;
    }
}
