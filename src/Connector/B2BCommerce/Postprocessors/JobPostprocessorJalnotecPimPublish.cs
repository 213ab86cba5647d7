/*
 * A publish post-processor that adds no behaviour of its own. Its constructor hands every
 * dependency, unchanged and in the same order, to JobPostprocessorJalnotecPimDataSyncBase, which
 * does the work. The class differs from the refresh job only in the name registered through its
 * attributes.
 */
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Integration.Attributes;
using Jalnotec.Integration.Enums;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http;
using Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;

/// <summary>
/// Registered as "JalnotecPimPublish"; all behaviour comes from the data sync base, and the
/// dependency name is what tells it apart from the refresh job.
/// </summary>
[DependencyName(DependencyName)]
[IntegrationConnector(IntegrationConnectorType = IntegrationConnectorType.PostProcessor)]
internal class JobPostprocessorJalnotecPimPublish : JobPostprocessorJalnotecPimDataSyncBase
{
    /// <summary>
    /// Kept as a constant so that the attribute and any code that looks the job up by name through
    /// this member use the same string.
    /// </summary>
    internal const string DependencyName = "JalnotecPimPublish";

    /// <summary>
    /// Forwards all ten dependencies positionally, so a change to the base constructor signature
    /// needs the same edit here and in the refresh job.
    /// </summary>
    public JobPostprocessorJalnotecPimPublish(IUnitOfWorkFactory unitOfWorkFactory, IJalnotecPimApiService jalnotecPimApiService, IJalnotecPimRefreshService jalnotecPimRefreshService, IRefreshParameterProvider jalnotecPimRefreshParameterProvider, IntegrationConnectorSettings integrationConnectorSettings, IDataAccess pimDbDataAccess, HttpConnectionHandler httpConnectionHandler, IJalnotecPimRefreshEntityManager entityManager, IProtobufSyncHandler protobufSyncHandler, DatabaseInitRunner databaseInitRunner)
    : base(unitOfWorkFactory, jalnotecPimApiService, jalnotecPimRefreshService, jalnotecPimRefreshParameterProvider, integrationConnectorSettings, pimDbDataAccess, httpConnectionHandler, entityManager, protobufSyncHandler, databaseInitRunner)
    {
    }
}
