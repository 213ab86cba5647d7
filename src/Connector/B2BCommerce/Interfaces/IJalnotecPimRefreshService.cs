/*
 * Contract for applying PIM data to the store. Synchronous handlers each take a DataSet of
 * property, category tree or tree property audits, or of category translations. Product processing
 * runs asynchronously from a PimRefreshContext, and a logger is set on the instance.
 */
using System.Data;
using System.Threading.Tasks;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;
using Jalnotec.Pim.Connector.B2BCommerce.Models;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces
{
	internal interface IJalnotecPimRefreshService : IDependency
	{
		void ProcessPropertyAuditDataSet(DataSet dataSet);

		void ProcessCategoryTreeAuditDataSet(DataSet dataSet);
		
		void ProcessCategoryTreePropertyAuditDataSet(DataSet dataSet);

		Task ProcessProductDataSet(PimRefreshContext refreshContext);

		void SetJobLogger(Jalnotec.Integration.WebService.Interfaces.IJobLogger jobLogger);
		
		void ProcessCategoryTranslationDataSet(DataSet dataSet);
		
		void ProcessPropertyTranslationsDataToTranslationsDictionary();
	}
}
