/*
 * Id-bearing sync contract that also names its endpoint path segment.
 */
namespace Jalnotec.Pim.Data.Protos
{
	public interface ISyncContractWithEndpoint : ISyncContractWithId
	{
		string EndpointSegment { get; }
	}
}
