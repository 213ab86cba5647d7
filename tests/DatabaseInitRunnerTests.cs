/*
 * Seeds a fresh database with a connection-id setting and four job definitions, runs
 * DatabaseInitRunner.Initialize with InitialJobCleanup as its cleanup task, and reads the
 * definitions back with their parameters. The constructor points the static connection-string
 * providers at the server started for this instance and picks a random database name. The seeded
 * rows, the runner and the final query therefore all hit the same new database. Dispose stops the
 * server after the test.
 */
using Jalnotec.Core.Interfaces.Providers;
using Jalnotec.Core.Providers;
using Jalnotec.Data;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data.CleanupTasks;
using Jalnotec.Pim.Connector.B2BCommerce.Features.FileStorage;
using Microsoft.EntityFrameworkCore;
using StandIns.SqlServer;

namespace Jalnotec.Pim.Connector.B2BCommerce.Tests;

public sealed class DatabaseInitRunnerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own server.
    /// </summary>
    private readonly SqlServerStandIn sqlServer = SqlServerStandIn.Start();
    private readonly UnitOfWorkFactory unitOfWorkFactory = new();

    public DatabaseInitRunnerTests()
    {
        ConnectionStringProvider.Current = new ConnectionStringProvider { ConnectionString = sqlServer.ConnectionString };
        PrivateConnectionStringProvider.Current = new PrivateConnectionStringProvider { AdminConnectionString = sqlServer.ConnectionString };
        // These settings are static and so shared by the whole process; a new GUID per instance
        // keeps one test's database from seeing another's rows.
        UnitOfWorkFactory.DatabaseName = Guid.NewGuid().ToString();
    }

    public void Dispose() => sqlServer.Dispose();

    [Fact]
    public void Initialize_runs_the_scripts_and_brings_the_pim_job_definitions_up_to_date()
    {
        var connectionId = Guid.NewGuid();
        var unitOfWork = unitOfWorkFactory.GetUnitOfWork();
        unitOfWork.GetRepository<SystemSetting>().Insert(new SystemSetting { Id = Guid.NewGuid(), Name = "IntegrationConnector_JalnotecPimIntegrationConnectionId", Value = connectionId.ToString() });
        var jobs = unitOfWork.GetRepository<JobDefinition>();
        // Two definitions share the refresh postprocessor. The one with only Status is expected to
        // become a publish job, and the one that also has LookbackDays is expected to stay a
        // refresh.
        jobs.Insert(Job("Old refresh", "JalnotecPimRefresh", "Status"));
        jobs.Insert(Job("Refresh", "JalnotecPimRefresh", "Status", "LookbackDays"));
        jobs.Insert(Job("Publish", "JalnotecPimPublish"));
        jobs.Insert(Job("Other", "SomethingElse"));
        unitOfWork.Save();

        CreateRunner().Initialize();

        var definitions = unitOfWorkFactory.GetUnitOfWork().GetRepository<JobDefinition>().GetTableAsNoTracking()
            .Include(o => o.JobDefinitionParameters).ToList();

        // Picks the converted definition: it started with Status alone and gained
        // DisableDataDeletes, so it has 2 parameters, while the kept refresh ends with the four
        // names asserted below.
        var turnedIntoPublish = definitions.Single(o => o.JobDefinitionParameters.Any(p => p.Name == "Status") && o.JobDefinitionParameters.Count == 2);
        Assert.Equal("JalnotecPimPublish", turnedIntoPublish.PostProcessor);
        Assert.Equal("DataOut", turnedIntoPublish.JobType);
        Assert.Contains(turnedIntoPublish.JobDefinitionParameters, o => o.Name == "DisableDataDeletes");

        var refresh = definitions.Single(o => o.PostProcessor == "JalnotecPimRefresh");
        Assert.Equal(["DisableDataDeletes", "FeaturePreview", "LookbackDays", "Status"], refresh.JobDefinitionParameters.Select(o => o.Name).Order());
        // Every definition whose postprocessor names the PIM must carry the id from the seeded
        // system setting.
        Assert.All(definitions.Where(o => o.PostProcessor.Contains("JalnotecPim")), o => Assert.Equal(connectionId, o.IntegrationConnectionId));

        var other = definitions.Single(o => o.PostProcessor == "SomethingElse");
        Assert.Null(other.IntegrationConnectionId);
        Assert.Empty(other.JobDefinitionParameters);
    }

    /// <summary>
    /// Shares unitOfWorkFactory with the test, so the runner works on the database seeded above.
    /// </summary>
    private DatabaseInitRunner CreateRunner() => new(
        new DefaultPrivateConnectionStringProvider(),
        new EmbeddedResourceProvider(),
        new DataAccess(new DefaultConnectionStringProvider()),
        unitOfWorkFactory,
        [new InitialJobCleanup()]);

    /// <summary>
    /// JobType and IntegrationConnectionId are left unset, so the assertions can see what the
    /// runner filled in.
    /// </summary>
    private static JobDefinition Job(string description, string postProcessor, params string[] parameters)
    {
        var job = new JobDefinition { Id = Guid.NewGuid(), Description = description, PostProcessor = postProcessor };
        foreach (var name in parameters)
        {
            job.JobDefinitionParameters.Add(new JobDefinitionParameter { Id = Guid.NewGuid(), Name = name });
        }

        return job;
    }
}
