/*
 * Power-of-two flags comparing current and new content, so outcomes can be combined.
 */
using System;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim
{
	[Flags]
	internal enum ContentEvaluationResult
	{
		None = 0,
		NotEqual = 1,
		Equal = 2,
		BothEmpty = 4,
		CurrentEmpty = 8,
		NewEmpty = 16
	}
}
