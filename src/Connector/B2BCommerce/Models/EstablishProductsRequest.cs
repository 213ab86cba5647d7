/*
 * Carries products as free-form field-name-to-value maps, starting with an empty list.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
	using System.Collections.Generic;

	public class EstablishProductsRequest
	{
		public IList<Dictionary<string, object>> Products { get; set; } = new List<Dictionary<string, object>>();
	}
}
