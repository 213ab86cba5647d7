/*
 * One page of category properties read from the JSON key Value; NextLink is a Uri and stays null
 * when no next page is given.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
	public class PimCategoryPropertyPage
	{
		[JsonProperty("@odata.nextLink")]
		public Uri NextLink { get; set; }

		[JsonProperty("Value")]
		public ICollection<PimCategoryProperty> Properties { get; set; } = new List<PimCategoryProperty>();
	}
}
