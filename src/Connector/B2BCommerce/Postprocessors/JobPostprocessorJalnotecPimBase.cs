/*
 * Base class for post-processor jobs that call the Jalnotec PIM API. Execute first runs the
 * database initializer, then an optional test hook, then loads the PIM connection from settings if
 * the current one has no LogOn, and finally blocks on the subclass's ExecuteAsync. A cancellation
 * exception is swallowed only when the passed token was actually cancelled, and any other failure
 * propagates to the caller. Subclasses share UnitOfWork, the API service and the resolved
 * connection.
 */
using System.Data;

using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Logging;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;

internal abstract class JobPostprocessorJalnotecPimBase : IJobPostprocessor, ITransientLifetime
{
    /// <summary>
    /// Set once per process by the static constructor from the "PackageVersion" build attribute,
    /// falling back to "not-found", and written to every real logger the host assigns.
    /// </summary>
    private static readonly string connectorVersion;

    private readonly IntegrationConnectorSettings integrationConnectorSettings;
    private readonly DatabaseInitRunner databaseInitRunner;

    /// <summary>
    /// Starts as the void logger so that logging calls made before the host assigns a logger do
    /// nothing instead of failing on null.
    /// </summary>
    private IJobLogger jobLogger = VoidJobLogger.Default;

    static JobPostprocessorJalnotecPimBase()
    {
        connectorVersion = BuildInfoProvider.BuildInfoAttributes.TryGetValue("PackageVersion", out var projectVersion) ? projectVersion : "not-found";
    }

    protected JobPostprocessorJalnotecPimBase(IUnitOfWorkFactory unitOfWorkFactory, IJalnotecPimApiService jalnotecPimApiService, IntegrationConnectorSettings integrationConnectorSettings, DatabaseInitRunner databaseInitRunner)
    {
        UnitOfWork = unitOfWorkFactory.GetUnitOfWork();
        JalnotecPimApiService = jalnotecPimApiService;
        this.integrationConnectorSettings = integrationConnectorSettings;
        this.databaseInitRunner = databaseInitRunner;
    }

    public IntegrationJob IntegrationJob { get; set; } = new();

    public IJobLogger JobLogger
    {
        get => jobLogger;
        set
        {
            jobLogger = value;

            // The version line is written each time a real logger is assigned; assigning the void
            // logger skips it.
            if (value is not VoidJobLogger)
            {
                jobLogger.Info("Connector Version " + connectorVersion);
            }
        }
    }

    void IJobPostprocessor.Cancel()
    {
    }

    /// <summary>
    /// The hook runs after database initialization and before the LogOn check, so a test can put a
    /// LogOn on the default connection and bypass the settings lookup.
    /// </summary>
    internal Action<JobPostprocessorJalnotecPimBase, IntegrationConnection>? TestModifierJobAndConnection { get; set; }

    public void Execute(DataSet? dataSet, CancellationToken cancellationToken)
    {
        try
        {
            databaseInitRunner.Initialize();
            TestModifierJobAndConnection?.Invoke(this, JalnotecPimIntegrationConnection);

            // A default-constructed connection has no LogOn, so on a normal run this branch always
            // loads the configured connection.
            if (string.IsNullOrEmpty(JalnotecPimIntegrationConnection.LogOn))
            {
                JalnotecPimIntegrationConnection = GetJalnotecPimIntegrationConnection(integrationConnectorSettings);
            }

            // The blocking wait rethrows the task's exception directly, so the when-filter below
            // sees a real OperationCanceledException.
            ExecuteAsync(cancellationToken).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    protected IJalnotecPimApiService JalnotecPimApiService { get; }

    protected IntegrationConnection JalnotecPimIntegrationConnection { get; private set; } = new IntegrationConnection();

    protected IUnitOfWork UnitOfWork { get; }

    protected abstract Task ExecuteAsync(CancellationToken cancellationToken);

    private IntegrationConnection GetJalnotecPimIntegrationConnection(IntegrationConnectorSettings integrationConnectorSettings)
    {
        string? jalnotecPimIntegrationConnectionId = integrationConnectorSettings.JalnotecPimIntegrationConnectionId;
        // A blank id and an id with no stored record both throw ArgumentException, which escapes
        // Execute because only cancellation is caught.
        if (jalnotecPimIntegrationConnectionId.IsBlank())
        {
            throw new ArgumentException("Jalnotec Pim Integration Connection Id is null.");
        }

        var integrationConnection = UnitOfWork.GetRepository<IntegrationConnection>().Get(jalnotecPimIntegrationConnectionId);
        if (integrationConnection is null)
        {
            throw new ArgumentException("Jalnotec Pim Integration Connection is null.");
        }

        return integrationConnection;
    }
}
