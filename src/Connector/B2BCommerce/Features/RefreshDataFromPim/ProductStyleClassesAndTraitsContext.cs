using System.Data;

using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;

/// <summary>
/// Context at this layer include PimContext. Jalnotec context is part of the envelope <see cref="IProtobufSyncHandler"/>, but not here.
/// </summary>
internal sealed record ProductStyleClassesAndTraitsContext
{
	public DataSet? Data { get; set; }

	public IJalnotecPimRefreshEntityManager? JalnotecPimRefreshEntityManager { get; set; }

	/// <summary>
	/// Defaults to DataContext.Default, so a context built without setting it still has a usable
	/// value.
	/// </summary>
	public DataContext JobContext { get; set; } = DataContext.Default;
}
