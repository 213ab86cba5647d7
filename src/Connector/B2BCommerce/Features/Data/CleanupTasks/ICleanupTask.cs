/*
 * Contract for singleton cleanup steps: each exposes a DataActions value, a numeric sort key, and
 * an async Execute reporting success.
 */
using System.Threading;
using System.Threading.Tasks;

using Jalnotec.Core.Interfaces.Dependency;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data.CleanupTasks
{
	internal interface ICleanupTask : ISingletonLifetime
	{
		DataActions Action { get; }

		uint SortOrder { get; }

		Task<bool> Execute(UnitOfWorkHelper unitOfWorkHelper, CancellationToken cancellationToken = default);
	}
}
