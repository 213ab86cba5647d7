/*
 * Turns PIM DataSet tables into publish request models. The three audit factories copy each row's
 * CreatedOn and CreatedOnSequence into a new audit entry, and the product factory collects product
 * numbers. Parsing uses the invariant culture and the throwing Parse methods, so a malformed
 * timestamp or sequence value raises an exception rather than skipping the row.
 */
using System.Data;
using System.Globalization;
using Jalnotec.Pim.Connector.B2BCommerce.Models;

namespace Jalnotec.Pim.Connector.B2BCommerce.Factories
{
	public static class JalnotecPimPublishRequestFactory
	{
		public static PublishPropertyAuditsRequest GetPublishPropertyAuditsRequest(DataSet dataSet)
		{
			var dt = dataSet.GetRequiredDataTable("PropertyAudit");

			var request = new PublishPropertyAuditsRequest();

			foreach (DataRow dataRow in dt.Rows)
			{
				// One audit entry per row, in table row order; no other columns are read.
				request.PropertyAudits.Add(new PublishPropertyAuditsRequest.PropertyAudit
				{
					CreatedOn = DateTimeOffset.Parse(dataRow.GetRowValueOrEmpty("CreatedOn"), CultureInfo.InvariantCulture),
					CreatedOnSequence = int.Parse(dataRow.GetRowValueOrEmpty("CreatedOnSequence"), CultureInfo.InvariantCulture)
				});
			}

			return request;
		}

		public static PublishCategoryTreeAuditsRequest GetPublishCategoryTreeAuditsRequest(DataSet dataSet)
		{
			var dt = dataSet.GetRequiredDataTable("CategoryTreeAudit");

			var request = new PublishCategoryTreeAuditsRequest();

			foreach (DataRow dataRow in dt.Rows)
			{
				request.CategoryTreeAudits.Add(new PublishCategoryTreeAuditsRequest.CategoryTreeAudit
				{
					CreatedOn = DateTimeOffset.Parse(dataRow.GetRowValueOrEmpty("CreatedOn"), CultureInfo.InvariantCulture),
					CreatedOnSequence = int.Parse(dataRow.GetRowValueOrEmpty("CreatedOnSequence"), CultureInfo.InvariantCulture)
				});
			}

			return request;
		}

		public static PublishCategoryTreePropertyAuditsRequest GetPublishCategoryTreePropertyAuditsRequest(DataSet dataSet)
		{
			var dt = dataSet.GetRequiredDataTable("CategoryTreePropertyAudit");

			var request = new PublishCategoryTreePropertyAuditsRequest();

			foreach (DataRow dataRow in dt.Rows)
			{
				request.CategoryTreePropertyAudits.Add(new PublishCategoryTreePropertyAuditsRequest.CategoryTreePropertyAudit
				{
					CreatedOn = DateTimeOffset.Parse(dataRow.GetRowValueOrEmpty("CreatedOn"), CultureInfo.InvariantCulture),
					CreatedOnSequence = int.Parse(dataRow.GetRowValueOrEmpty("CreatedOnSequence"), CultureInfo.InvariantCulture)
				});
			}

			return request;
		}

		public static PublishProductsRequest GetPublishProductsRequest(DataSet dataSet)
		{
			var dt = dataSet.GetRequiredDataTable("Product");

			// OfType<string> drops rows whose ProductNumber is DBNull (Field<string> yields null
			// for those), so the list can be shorter than the table; duplicate numbers are kept.
			return new PublishProductsRequest
			{
				ProductNumbers = dt.AsEnumerable().Select(o => o.Field<string>("ProductNumber")).OfType<string>().ToList()
			};
		}
	}
}
