/*
 * Minimal sync contract: anything identified by a Guid Id.
 */
using System;
namespace Jalnotec.Pim.Data.Protos
{
	public interface ISyncContractWithId
	{
		Guid Id { get; }
	}
}
