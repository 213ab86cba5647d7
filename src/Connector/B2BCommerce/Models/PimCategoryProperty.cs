/*
 * Ties a property to a category tree with a sort position; Property starts as a non-null instance.
 */
using System;

namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
	public class PimCategoryProperty
	{
		public Guid CategoryTreeId { get; set; }

		public int SortOrder { get; set; }

		public PimProperty Property { get; set; } = new PimProperty();
	}
}
