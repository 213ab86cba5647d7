/*
 * Declares a sync record's Guid Id and its string natural key.
 */
using System;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

public interface ISyncRecord
{
	Guid Id { get; }

	string GetNaturalKey();
}
