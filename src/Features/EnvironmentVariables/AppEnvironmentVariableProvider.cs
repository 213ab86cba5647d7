/*
 * Creates each environment variable collection type once, initializes it with the shared helper,
 * and returns that cached instance on later requests for the same type; the cache is a plain
 * Dictionary with no locking.
 */
namespace Jalnotec.Pim.Features.EnvironmentVariables;

internal sealed class AppEnvironmentVariableProvider(EnvironmentVariableHelper environmentVariableHelper = default)
{
    internal EnvironmentVariableHelper EnvironmentVariableHelper { get; } = environmentVariableHelper;

    internal TVariableCollection GetVariablesFor<TVariableCollection>() where TVariableCollection : IEnvironmentVariables, new()
    {
        var type = typeof(TVariableCollection);

        if (variableCollections.TryGetValue(type, out object? storedObject))
            return (TVariableCollection)storedObject;

        var variables = new TVariableCollection();
        variables.Initialize(EnvironmentVariableHelper);
        variableCollections[type] = variables;

        return variables;
    }

    private readonly Dictionary<Type, object> variableCollections = [];
}
