/*
 * Generic OData collection page: the entities in Value plus the next-page link, empty when absent.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
	internal class OdataCollectionResponse<TEntity> where TEntity : class
	{
		public ICollection<TEntity> Value { get; set; } = System.Array.Empty<TEntity>();

		[JsonProperty(PropertyName = "@odata.nextLink")]
		public string NextLink { get; set; } = string.Empty;
	}
}
