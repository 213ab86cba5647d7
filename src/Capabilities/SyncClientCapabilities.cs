/*
 * Bit flags, held in a long, marking which sync features a client supports.
 */
using System;

namespace Jalnotec.Pim.Capabilities
{
	[Flags]
	internal enum SyncClientCapabilities : long
	{
		None = 0,

		HasCapabilities = 1 << 0,

		HasInitializeProductsForPublishing = 1 << 1
	}
}
