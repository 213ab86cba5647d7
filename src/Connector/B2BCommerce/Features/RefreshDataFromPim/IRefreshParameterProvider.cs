/*
 * Builds RefreshJobParameters for a run from the data-sync postprocessor instance, taking a
 * cancellation token.
 */
using System.Threading;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim
{
	internal interface IRefreshParameterProvider : IDependency
	{
		RefreshJobParameters GetParameters(JobPostprocessorJalnotecPimDataSyncBase integration, CancellationToken cancellationToken);
	}
}
