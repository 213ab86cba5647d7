/*
 * Single attribute value keyed by a Guid, with an empty-string default.
 */
using System;

namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
	public class PimAttributeValue
	{
		public Guid Id { get; set; }
		public string Value { get; set; } = string.Empty;
	}
}
