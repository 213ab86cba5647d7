/*
 * Holds an attribute's name, display name, mappings and values for JSON reading; strings and
 * collections start empty, so absent JSON fields leave empties rather than nulls.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
	public class AttributeProperty
	{
		public string Name { get; set; } = string.Empty;
		public string DisplayName { get; set; } = string.Empty;
		public ICollection<PropertyMapping> PropertyMappings { get; set; } = System.Array.Empty<PropertyMapping>();
		public ICollection<PropertyValue> PropertyValues { get; set; } = System.Array.Empty<PropertyValue>();

		/// <summary>
		/// Takes the OData next-page link for the nested mappings and stays empty when no further
		/// page is given.
		/// </summary>
		[JsonProperty(PropertyName = "propertyMappings@odata.nextLink")]
		public string PropertyMappingsNextLink { get; set; } = string.Empty;

		[JsonProperty(PropertyName = "propertyValues@odata.nextLink")]
		public string PropertyValuesNextLink { get; set; } = string.Empty;
	}
}
