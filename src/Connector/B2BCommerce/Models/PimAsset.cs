/*
 * Asset record with an id, an external flag, alt text and two image URLs; strings default to
 * empty.
 */
using System;

namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
	public class PimAsset
	{
		public Guid Id { get; set; }

		public bool IsExternal { get; set; }

		public string AltText { get; set; } = string.Empty;
		public string UrlMedium { get; set; } = string.Empty;
		public string UrlLarge { get; set; } = string.Empty;
	}
}
