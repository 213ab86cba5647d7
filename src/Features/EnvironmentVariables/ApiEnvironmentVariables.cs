/*
 * Holds API connection settings read from environment variables through Initialize. It always sets
 * the automation flag and background job queue. Only when API_ENDPOINT is present and starts with
 * "http" does it replace the localhost default base address and read the API test and container
 * test flags.
 */
namespace Jalnotec.Pim.Features.EnvironmentVariables;

internal sealed class ApiEnvironmentVariables : IEnvironmentVariables
{
    internal const string BACKGROUND_JOB_QUEUE = nameof(BACKGROUND_JOB_QUEUE);
    public Uri ApiBase { get; private set; } = new("https://localhost:5100");

    public TimeSpan ApiTimeout { get; } = TimeSpan.FromMinutes(5);

    public string BackgroundJobQueue { get; private set; } = string.Empty;

    public bool IsApiTest { get; private set; }

    public bool IsAutomationTest
    {
        get => isAutomationTest;
        internal set => isAutomationTest = value; // Allow internal modifications
    }

    public bool UseContainerTests { get; private set; }

    private bool isAutomationTest;

    /// <inheritdoc />
    public void Initialize(EnvironmentVariableHelper helper)
    {
        isAutomationTest   = helper.GetBoolValueOrFallback("IS_AUTOMATION_TEST",       false);
        BackgroundJobQueue = helper.GetEnvironmentValue(BACKGROUND_JOB_QUEUE);
        string apiEndPoint = helper.GetStringValueOrFallback("API_ENDPOINT", string.Empty);

        if (!string.IsNullOrEmpty(apiEndPoint) && apiEndPoint.StartsWithCaseInsensitive("http"))
        {
            ApiBase                = new Uri(apiEndPoint);
            IsApiTest              = helper.GetBoolValueOrFallback("IS_API_TEST",       false);
            UseContainerTests      = helper.GetBoolValueOrFallback("IS_CONTAINER_TEST", false);
        }
    }
}
