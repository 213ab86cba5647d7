using System.Reflection;
using Jalnotec.Common.Providers;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Core.Interfaces.Providers;
using Jalnotec.Core.Providers;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Integration.WebService.SystemSettings;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIns.Pim;
using StandIns.SqlServer;

namespace Jalnotec.Pim.Example;

/// <summary>
/// The host's part of a job run: the SQL Server stand-in and the PIM replacement on loopback, the
/// platform stand-in filled from the commerce data file, and the postprocessor built and executed
/// the way the platform's integration job runner does.
/// </summary>
public sealed class JobRun : IDisposable
{
    /// <summary>
    /// The key the integration connection signs with. The client id differs per run, because the
    /// connector keeps one HTTP client per client id, with the base address of its first request.
    /// </summary>
    public static readonly string ClientKey = Convert.ToBase64String("stand-in signing key for loopback"u8.ToArray());

    private readonly CommerceData data;

    private JobRun(CommerceData data, SqlServerStandIn sqlServer, PimStandIn pim, string clientId)
    {
        this.data = data;
        ClientId = clientId;
        SqlServer = sqlServer;
        Pim = pim;
    }

    public string ClientId { get; }

    public SqlServerStandIn SqlServer { get; }

    public PimStandIn Pim { get; }

    public IUnitOfWorkFactory UnitOfWorkFactory { get; } = new UnitOfWorkFactory();

    public static JobRun Start(string commerceDataFile, string pimDataFile, TextWriter pimOutput)
    {
        var data = JsonConvert.DeserializeObject<CommerceData>(File.ReadAllText(commerceDataFile)) ?? new CommerceData();
        var sqlServer = SqlServerStandIn.Start(tables: data.SqlTables);
        var clientId = "commerce-connector-" + Guid.NewGuid().ToString("N");
        var pim = PimStandIn.Start(pimDataFile, clientId, ClientKey, output: pimOutput);
        var run = new JobRun(data, sqlServer, pim, clientId);

        ConnectionStringProvider.Current = new ConnectionStringProvider { ConnectionString = sqlServer.ConnectionString };
        PrivateConnectionStringProvider.Current = new PrivateConnectionStringProvider { AdminConnectionString = sqlServer.ConnectionString };
        AppSettingProvider.Current = new AppSettingProvider();
        foreach (var (key, value) in data.AppSettings)
        {
            AppSettingProvider.Current.Settings[key] = value;
        }

        Jalnotec.Data.UnitOfWorkFactory.DatabaseName = Guid.NewGuid().ToString();
        run.LoadEntities();
        return run;
    }

    /// <summary>
    /// Finds the postprocessor by its dependency name, builds it, hands it the job and the job log,
    /// and executes it with no data set. <paramref name="register"/> may put further instances into
    /// the container first.
    /// </summary>
    public IJobPostprocessor Execute(string jobName, IJobLogger jobLogger, Action<Container>? register = null, CancellationToken cancellationToken = default)
    {
        var container = new Container(typeof(Jalnotec.Pim.BuildInfoAttribute).Assembly, typeof(EntityBase).Assembly);
        container.Add(data.IntegrationConnectorSettings);
        container.Add(data.IntegrationGeneralSettings);
        register?.Invoke(container);
        var type = container.TypesWith<DependencyNameAttribute>().SingleOrDefault(o => o.GetCustomAttribute<DependencyNameAttribute>()!.Name == jobName)
            ?? throw new ArgumentException($"No postprocessor is named {jobName}.");
        var postprocessor = (IJobPostprocessor)container.Resolve(type);
        postprocessor.IntegrationJob = CreateIntegrationJob(jobName);
        postprocessor.JobLogger = jobLogger;
        postprocessor.Execute(null!, cancellationToken);
        return postprocessor;
    }

    public void Dispose()
    {
        Pim.Dispose();
        SqlServer.Dispose();
    }

    private void LoadEntities()
    {
        var unitOfWork = UnitOfWorkFactory.GetUnitOfWork();
        var insert = typeof(JobRun).GetMethod(nameof(Insert), BindingFlags.NonPublic | BindingFlags.Static)!;
        foreach (var (entityName, rows) in data.Entities)
        {
            var entityType = typeof(EntityBase).Assembly.GetType("Jalnotec.Data.Entities." + entityName, true)!;
            insert.MakeGenericMethod(entityType).Invoke(null, [unitOfWork, rows]);
        }

        // The integration connection points at the PIM replacement and signs with its key.
        var connection = unitOfWork.GetRepository<IntegrationConnection>().Get(data.IntegrationConnectorSettings.JalnotecPimIntegrationConnectionId ?? string.Empty);
        if (connection is not null)
        {
            connection.Url = Pim.BaseAddress.ToString();
            connection.LogOn = ClientId;
            connection.Password = ClientKey;
        }

        unitOfWork.Save();
    }

    private static void Insert<T>(IUnitOfWork unitOfWork, JArray rows)
        where T : class, IBusinessObject
    {
        var repository = unitOfWork.GetRepository<T>();
        foreach (var row in rows.ToObject<List<T>>()!)
        {
            repository.Insert(row);
        }
    }

    private IntegrationJob CreateIntegrationJob(string jobName)
    {
        var jobDefinition = UnitOfWorkFactory.GetUnitOfWork().GetRepository<JobDefinition>().GetTableAsNoTracking()
            .Include(o => o.JobDefinitionParameters)
            .FirstOrDefault(o => o.PostProcessor == jobName) ?? new JobDefinition { PostProcessor = jobName };
        var job = new IntegrationJob { JobDefinition = jobDefinition };
        foreach (var (name, value) in data.JobParameters)
        {
            var parameter = jobDefinition.JobDefinitionParameters.FirstOrDefault(o => o.Name == name) ?? new JobDefinitionParameter { Name = name };
            job.IntegrationJobParameters.Add(new IntegrationJobParameter { JobDefinitionParameter = parameter, Value = value });
        }

        return job;
    }

    /// <summary>The commerce data file: settings, the job's parameters, the catalogue rows and the SQL tables' rows.</summary>
    public sealed class CommerceData
    {
        public Dictionary<string, string> AppSettings { get; set; } = [];

        public IntegrationConnectorSettings IntegrationConnectorSettings { get; set; } = new();

        public IntegrationGeneralSettings IntegrationGeneralSettings { get; set; } = new();

        public Dictionary<string, string> JobParameters { get; set; } = [];

        /// <summary>Rows by entity name, inserted in the order given.</summary>
        public Dictionary<string, JArray> Entities { get; set; } = [];

        /// <summary>Rows by table name ("schema.table"), values as text, kept by the SQL Server stand-in.</summary>
        public Dictionary<string, List<Dictionary<string, string?>>> SqlTables { get; set; } = [];
    }
}
