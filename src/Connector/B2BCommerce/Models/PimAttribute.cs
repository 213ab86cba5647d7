/*
 * Attribute with its values; PropertyValuesNextLink takes the OData next-page link for those
 * values and stays empty when there is none.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
	public class PimAttribute
	{
		public Guid Id { get; set; }

		public string Name { get; set; } = string.Empty;

		public ICollection<PimAttributeValue> PropertyValues { get; set; } = new List<PimAttributeValue>();

		[JsonProperty("propertyValues@odata.nextLink")]
		public string PropertyValuesNextLink { get; set; } = string.Empty;
	}
}
