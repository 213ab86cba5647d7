namespace Jalnotec.Pim.Features.EnvironmentVariables;

/// <inheritdoc cref="IEnvironmentVariables" />
internal class EnvironmentVariables<T> : IEnvironmentVariables<T> where T : IEnvironmentVariables, new()
{
    /// <summary>
    /// Main Constructor, Uses <see cref="AppEnvironmentVariableProvider" /> to retrieve and prepare environment variables
    /// </summary>
    /// <param name="environmentVariableProvider"></param>
    public EnvironmentVariables(AppEnvironmentVariableProvider environmentVariableProvider)
    {
        // The instance comes from the provider's per-type cache, so it is shared with other users
        // of the same provider.
        Variables = environmentVariableProvider.GetVariablesFor<T>();
    }

    /// <summary>
    /// uses already prepared <paramref name="variables"/>
    /// </summary>
    internal EnvironmentVariables(T variables) => Variables = variables;

    /// <inheritdoc />
    public T Variables { get; }
}

/// <summary>
/// abstract implementation for <see cref="IEnvironmentVariables"/>
/// </summary>
internal abstract class BaseEnvironmentVariables : IEnvironmentVariables
{
    /// <inheritdoc cref="IEnvironmentVariables.Initialize" />
    /// <remarks>
    /// ensures only one execution of <see cref="InitializeOnce" />
    /// </remarks>
    public void Initialize(EnvironmentVariableHelper environmentVariableHelper)
    {
        // Repeated calls are ignored once initialization has finished.
        if(IsInitialized)
            return;

        InitializeOnce(environmentVariableHelper);
        // Set only after InitializeOnce returns. If it throws, a later call runs it again.
        IsInitialized = true;
    }

    /// <summary>
    /// Raised from <see cref="Initialize" />
    /// </summary>
    /// <param name="environmentVariableHelper"></param>
    protected abstract void InitializeOnce(EnvironmentVariableHelper environmentVariableHelper);

    /// <summary>
    /// should be true in <see cref="Initialize" />.<br />
    /// </summary>
    /// <remarks>
    /// ensures only one execution of <see cref="InitializeOnce"/>
    /// </remarks>
    protected bool IsInitialized { get; private set; }
}
