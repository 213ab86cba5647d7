/*
 * Contract for calling the PIM web API over an IntegrationConnection. The string-returning methods
 * make single requests; where they page, the caller drives paging through top and skip. The
 * enumerable methods return nested sequences: an outer sequence of inner groups. Some lookups
 * chain on earlier results. Taxonomies are fetched by id, websites per taxonomy object and
 * attribute values per attribute object, so parents must be read first.
 */
using System.Collections.Generic;
using System.Threading;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Models;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces
{
	public interface IJalnotecPimApiService : IDependency
	{
		string DoPostRequest(IntegrationConnection integrationConnection, string uri, object content);

		string DoEstablishProductsRequest(IntegrationConnection integrationConnection, string uri, object content);

		/// <summary>
		/// Overload filtering by environment with paging only; the one below also filters by status
		/// and an earliest published date given as a string.
		/// </summary>
		string DoGetEntitiesForPublishingRequest(IntegrationConnection integrationConnection, string uri, string environment,
			int top, int skip);

		string DoGetRequest(IntegrationConnection integrationConnection, string uri);

		string DoGetEntitiesForPublishingRequest(IntegrationConnection integrationConnection, string uri,
			string environment, string status, string earliestPublishedDate, int top, int skip);

		string UpdateExternalProperties(IntegrationConnection integrationConnection,
			UpdateExternalPropertiesRequest request);

		/// <summary>
		/// The logger is state on the service instance rather than a per-call argument, so it must
		/// be set before the calls that should use it.
		/// </summary>
		void SetJobLogger(IJobLogger jobLogger);

		/// <summary>
		/// The only string-returning method here that accepts a cancellation token.
		/// </summary>
		string DoGetApprovedPropertiesForPublishing(IntegrationConnection integrationConnection,
			string environment, int top, int skip, CancellationToken cancellationToken);

		IEnumerable<IEnumerable<PimCategoryTree>> GetPimCategories(IntegrationConnection integrationConnection,
			CancellationToken cancellationToken);

		IEnumerable<IEnumerable<PimCategoryTaxonomy>> GetPimCategoryTaxonomies(IEnumerable<Guid> taxonomyIds,
			IntegrationConnection integrationConnection, CancellationToken cancellationToken);

		/// <summary>
		/// Takes a whole taxonomy object rather than an id, so taxonomies are fetched before their
		/// websites.
		/// </summary>
		IEnumerable<IEnumerable<PimCategoryWebsite>> GetPimTaxonomyWebsites(
			PimCategoryTaxonomy taxonomy,
			IntegrationConnection integrationConnection, CancellationToken cancellationToken);
		
		IEnumerable<IEnumerable<PimWebsite>> GetPimWebsites(IEnumerable<Guid> websiteIds,
			IntegrationConnection integrationConnection, CancellationToken cancellationToken);

		IEnumerable<IEnumerable<PimCategoryProperty>> GetPimCategoryProperties(IntegrationConnection integrationConnection,
			CancellationToken cancellationToken);

		IEnumerable<IEnumerable<PimTranslationProperty>> GetPimCategoryTranslationProperties(IntegrationConnection integrationConnection,
			CancellationToken cancellationToken);

		IEnumerable<IEnumerable<PimAttribute>> GetPimAttributes(IntegrationConnection integrationConnection,
			CancellationToken cancellationToken);

		/// <summary>
		/// Requires a PimAttribute object, so attributes are fetched before their values.
		/// </summary>
		IEnumerable<IEnumerable<PimAttributeValue>> GetPimAttributeValues(PimAttribute attribute,
			IntegrationConnection integrationConnection,
			CancellationToken cancellationToken);
	}
}
