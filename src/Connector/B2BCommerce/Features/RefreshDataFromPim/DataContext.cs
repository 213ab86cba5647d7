/*
 * Builds and holds the PIM data one refresh job run works from: feature flags, job parameters, and
 * the properties, variant types and categories loaded from PIM. CreateFrom reads the feature flags
 * and loads the three record sets only when variant swatches or rewrite are enabled; otherwise it
 * uses the shared empty collections. Prepare then sorts every property mapping into attribute,
 * specification, core product field or custom lookups, which the lookup and Try methods read
 * afterwards, so those return nothing until Prepare has run. Per-batch state (product number to
 * variant type) is filled and cleared by the caller, while id maps and filtered categories are set
 * from outside.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Jalnotec.Data.Entities;
    using Jalnotec.Integration.WebService.Interfaces;
    using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
    using Jalnotec.Pim.Connector.B2BCommerce.Features.Http;
    using Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests;
    using Jalnotec.Pim.Connector.B2BCommerce.Features.Logging;
    using Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;
    using Jalnotec.Pim.Data;
    using Jalnotec.Pim.Data.Protos;

    internal class DataContext
    {
        /// <summary>
        /// Shared empty collections that CreateFrom and Default use when nothing is loaded from
        /// PIM, so every instance without PIM data points at these same objects.
        /// </summary>
        internal static readonly EntityCollection<CategoryProto, CategorySyncContextProto> EmptyCategories = new EntityCollection<CategoryProto, CategorySyncContextProto>(new ResultSetWithContextProto<CategoryProto, CategorySyncContextProto>());

        internal static readonly EntityCollection<PropertyProto, PropertySyncContextProto> EmptyProperties = new EntityCollection<PropertyProto, PropertySyncContextProto>(new ResultSetWithContextProto<PropertyProto, PropertySyncContextProto>());

        internal static readonly EntityCollection<VariantTypeProto, VariantTypeSyncContextProto> EmptyVariantTypes =
            new EntityCollection<VariantTypeProto, VariantTypeSyncContextProto>(new ResultSetWithContextProto<VariantTypeProto, VariantTypeSyncContextProto>());

        /// <summary>
        /// Fallback context with empty flags, default parameters, empty collections, a logger that
        /// writes nothing and CancellationToken.None.
        /// </summary>
        internal static readonly DataContext Default = new DataContext(new FeatureFlagsResponse(), new RefreshJobParameters(), EmptyProperties, EmptyVariantTypes, EmptyCategories, VoidJobLogger.Default, default);

        private const string Attribute = "_Attribute";

        private const string Specification = "_Specification";

        /// <summary>
        /// Maps each name a mapping may target on the product to its type: the extra ProductContent
        /// entry plus every public property of Product, compared ignoring case. Union removes only
        /// an entry whose name and type both match, so a second ProductContent with another type,
        /// or two names that differ only in case, would make ToDictionary throw when the class
        /// initializes.
        /// </summary>
        private static readonly Dictionary<string, Type> productClassProperties = new Dictionary<string, Type>()
        {
            { "ProductContent", typeof(ContentManager) },
        }.Union(typeof(Product).GetProperties().ToDictionary(o => o.Name, o => o.PropertyType)).ToDictionary(o => o.Key, o => o.Value, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set by Prepare before the work starts, so a second Prepare call returns at once, even
        /// one made after a failed first run.
        /// </summary>
        private bool? contextPrepared;

        /// <summary>
        /// PIM property name to every mapping of that property that matched none of the attribute,
        /// specification or product-field targets.
        /// </summary>
        private readonly Dictionary<string, List<PropertyMappingProto>> customPropertyMappings = new Dictionary<string, List<PropertyMappingProto>>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<Guid, (PropertyProto Property, PropertyMappingProto Mapping)> pimAttributes = new Dictionary<Guid, (PropertyProto, PropertyMappingProto)>();

        /// <summary>
        /// Keyed by the MappedToIscField text exactly as written in the mapping, and unlike the
        /// class-level lookup this dictionary compares case-sensitively, so "productcontent" and
        /// "ProductContent" become separate keys.
        /// </summary>
        private readonly Dictionary<string, (PropertyProto Property, PropertyMappingProto Mapping, Type EntityType)> pimCoreProductProperties = new Dictionary<string, (PropertyProto, PropertyMappingProto, Type)>();

        private readonly Dictionary<string, PropertyProto> pimPropertiesByName = new Dictionary<string, PropertyProto>(StringComparer.OrdinalIgnoreCase);

        private readonly TableValueParameterFilter<Guid> pimPropertyIds = new TableValueParameterFilter<Guid>();

        /// <summary>
        /// Value id to the value and its owning property, filled only from properties mapped to
        /// attributes.
        /// </summary>
        private readonly TableValueParameterFilter<Guid, (PropertyValueProto Value, PropertyProto Property)> pimAttributeValueIds = new TableValueParameterFilter<Guid, (PropertyValueProto Value, PropertyProto Property)>();

        private readonly Dictionary<Guid, PropertyProto> pimSpecifications = new Dictionary<Guid, PropertyProto>();

        /// <summary>
        /// Per-batch map filled by AddVariantTypeForProductNumber and emptied by ClearJobBatch;
        /// product numbers compare ignoring case.
        /// </summary>
        private readonly Dictionary<string, Guid> productNumberToVariantTypePimGuid = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<IdMappingType, IdMap> idMaps = new Dictionary<IdMappingType, IdMap>();

        /// <summary>
        /// Ids of attribute-mapped properties that have no property values at all.
        /// </summary>
        internal TableValueParameterFilter<Guid> AttributesWithoutPropertyValues { get; private set; } = new TableValueParameterFilter<Guid>();

        public IReadOnlyDictionary<Guid, StyleClass> ExistingStyleClasses { get; set; } = new Dictionary<Guid, StyleClass>();

        /// <summary>
        /// Empty until PrepareFilteredCategories runs; each call replaces it.
        /// </summary>
        public IReadOnlyDictionary<Guid, CategoryProto> PimFilteredCategories { get; private set; } = new Dictionary<Guid, CategoryProto>();

        internal DataContext(
            FeatureFlagsResponse featureFlags,
            RefreshJobParameters refreshJobParameters,
            EntityCollection<PropertyProto, PropertySyncContextProto> pimProperties,
            EntityCollection<VariantTypeProto, VariantTypeSyncContextProto> pimVariantTypes,
            EntityCollection<CategoryProto, CategorySyncContextProto> pimCategories,
            IJobLogger logger,
            CancellationToken cancellationToken)
        {
            // Only the feature flags are required; the remaining arguments are stored as given,
            // null included.
            this.FeatureFlags = featureFlags ?? throw new ArgumentNullException(nameof(featureFlags));
            this.RefreshJobParameters = refreshJobParameters;
            this.PimProperties = pimProperties;
            this.PimVariantTypes = pimVariantTypes;
            this.PimAllCategories = pimCategories;
            this.CancellationToken = cancellationToken;
            this.Logger = logger;
        }

        public CancellationToken CancellationToken { get; }

        public FeatureFlagsResponse FeatureFlags { get; }

        public IJobLogger Logger { get; }

        public EntityCollection<CategoryProto, CategorySyncContextProto> PimAllCategories { get; }

        public EntityCollection<PropertyProto, PropertySyncContextProto> PimProperties { get; }

        public EntityCollection<VariantTypeProto, VariantTypeSyncContextProto> PimVariantTypes { get; }

        public RefreshJobParameters RefreshJobParameters { get; }

        public IReadOnlyCollection<PropertyProto> Specifications => this.pimSpecifications.Values;

        public IReadOnlyDictionary<Guid, (PropertyProto Property, PropertyMappingProto Mapping)> Attributes => this.pimAttributes;

        public IReadOnlyDictionary<Guid, (PropertyValueProto Value, PropertyProto Property)> AttributeValues => this.pimAttributeValueIds;

        /// <summary>
        /// Fetches the feature flags, substitutes an empty response when the call yields null, and
        /// loads properties, variant types and categories one after another only when the flags
        /// report variant swatches or rewrite. The logger and cancellation token of the new context
        /// come from the feature flag request.
        /// </summary>
        public static async Task<DataContext> CreateFrom(HttpConnectionHandler connectionHandler, GetFeatureFlagsRequest featureFlagsRequest, RefreshJobParameters refreshJobParameters)
        {
            var featureFlags = await connectionHandler.GetStringDataAs<FeatureFlagsResponse>(featureFlagsRequest);
            var flags = featureFlags ?? new FeatureFlagsResponse();

            var pimProperties = EmptyProperties;
            var pimVariantTypes = EmptyVariantTypes;
            var pimCategories = EmptyCategories;

            if (flags.UsesVariantSwatches() || flags.IsRewriteEnabled())
            {
                var propertiesFromPim = await LoadPimRecords<PropertyProto, PropertySyncContextProto>(featureFlagsRequest, connectionHandler);
                pimProperties = new EntityCollection<PropertyProto, PropertySyncContextProto>(propertiesFromPim);

                var variantTypesFromPim = await LoadPimRecords<VariantTypeProto, VariantTypeSyncContextProto>(featureFlagsRequest, connectionHandler);
                pimVariantTypes = new EntityCollection<VariantTypeProto, VariantTypeSyncContextProto>(variantTypesFromPim);

                var allCategoriesFromPim = await LoadPimRecords<CategoryProto, CategorySyncContextProto>(featureFlagsRequest, connectionHandler);
                pimCategories = new EntityCollection<CategoryProto, CategorySyncContextProto>(allCategoriesFromPim);
            }

            return new DataContext(flags, refreshJobParameters, pimProperties, pimVariantTypes, pimCategories, featureFlagsRequest.Logger, featureFlagsRequest.CancellationToken);
        }

        /// <summary>
        /// A null id is ignored and leaves any earlier entry in place; a repeated product number
        /// overwrites its earlier id.
        /// </summary>
        public void AddVariantTypeForProductNumber(string productNumber, Guid? pimVariantTypeId)
        {
            if (!pimVariantTypeId.HasValue)
            {
                return;
            }

            this.productNumberToVariantTypePimGuid[productNumber] = pimVariantTypeId.Value;
        }

        /// <summary>
        /// Clears only the product number map; the prepared property lookups, id maps and filtered
        /// categories stay for later batches.
        /// </summary>
        public void ClearJobBatch()
        {
            this.productNumberToVariantTypePimGuid.Clear();
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, or an empty array when the name has no
        /// custom mappings.
        /// </summary>
        public IReadOnlyCollection<PropertyMappingProto> GetMappedPropertiesForPimPropertyName(string pimPropertyName)
        {
            return
                this.customPropertyMappings.TryGetValue(pimPropertyName, out var list)
                ? list
                : Array.Empty<PropertyMappingProto>();
        }

        public Guid? GetVariantIdForProductNumber(string productNumber)
        {
            if (this.productNumberToVariantTypePimGuid.TryGetValue(productNumber, out var guid))
            {
                return guid;
            }

            return null;
        }

        /// <summary>
        /// Must run before Attributes, Specifications, AttributeValues,
        /// GetMappedPropertiesForPimPropertyName or the Try lookups return any data.
        /// </summary>
        public void Prepare()
        {
            if (this.contextPrepared is true)
            {
                return;
            }

            this.contextPrepared = true;

            this.PrepareProperties();

            this.LogPropertyDebugInfo();
        }

        /// <summary>
        /// Looks up by the mapped field name with the spelling used in the mapping. On a miss the
        /// out value is a new empty PropertyProto, never null.
        /// </summary>
        public bool TryGetMappedProductClassProperty(string name, out PropertyProto property)
        {
            if (this.pimCoreProductProperties.TryGetValue(name, out var matching))
            {
                property = matching.Property;

                return true;
            }

            property = new PropertyProto();
            
            return false;
        }

        /// <summary>
        /// Finds only values of attribute-mapped properties; if two such properties share a value
        /// id, the one read last wins.
        /// </summary>
        public bool TryGetAttributeByAttributeValueId(Guid attributeValueId, out PropertyValueProto attributeValue)
        {
            if (this.pimAttributeValueIds.TryGetValue(attributeValueId, out var tuple))
            {
                attributeValue = tuple.Value;

                return true;
            }

            attributeValue = null;

            return false;
        }

        /// <summary>
        /// Keeps one map per mapping type; a later map of the same type replaces the earlier one.
        /// </summary>
        public void SetIdMap(IdMap idMap)
        {
            this.idMaps[idMap.MappingType] = idMap;
        }

        public bool TryGetIdMap(IdMappingType idMappingType, out IdMap idMap) => this.idMaps.TryGetValue(idMappingType, out idMap);

        /// <summary>
        /// Requests a single page; with the defaults that is page 0 of up to 100000 records. If the
        /// server reports more, for example Total 100001, the error is logged and an
        /// InvalidDataException is thrown rather than returning a partial set.
        /// </summary>
        private static async Task<ResultSetWithContextProto<TRecord, TRecordContext>> LoadPimRecords<TRecord, TRecordContext>(
            GetFeatureFlagsRequest featureFlagRequest,
            HttpConnectionHandler connectionHandler,
            int page = 0,
            int pageSize = 100000)
            where TRecord : IConvertToByteArray, ISyncContractWithEndpoint, new()
            where TRecordContext : IConvertToByteArray, new()
        {
            var records =
                await connectionHandler.GetBytesDataAs<ResultSetWithContextProto<TRecord, TRecordContext>>(
                    new GetRecordsForSyncRequest<TRecord, TRecordContext>(featureFlagRequest)
                    {
                        Page = page,
                        PageSize = pageSize
                    });

            if (records.Total > pageSize)
            {
                var message = $"Unable to retrieve all PIM records requested {pageSize} but {records.Total} exist for type {typeof(TRecord).FullName}";
                featureFlagRequest.Logger.Error(message);

                throw new InvalidDataException(message);
            }

            return records;
        }

        private void LogPropertyDebugInfo()
        {
            // Writes the summary only in debug mode and only when PIM properties were loaded.
            if (!this.RefreshJobParameters.IsDebugMode
                || this.PimProperties.Entities.Count == 0)
            {
                return;
            }

            var sb = new StringBuilder();

            sb.AppendLine($"{this.pimAttributes.Count} properties mapped to Attributes");
            sb.AppendLine($"{this.pimSpecifications.Count} properties mapped to Specifications");

            foreach (var propertyToMappedFieldName in this.pimCoreProductProperties)
            {
                sb.AppendLine($"{propertyToMappedFieldName.Key} is mapped to PIM property name: {propertyToMappedFieldName.Value.Property.Name}");
            }

            foreach (var pimPropertyMappingName in this.customPropertyMappings)
            {
                sb.AppendLine($"{pimPropertyMappingName.Key} PIM property is mapped to the following: {string.Join(",", pimPropertyMappingName.Value.Select(o => o.MappedToIscField))}");
            }

            this.Logger.Debug(sb.ToString());
        }

        /// <summary>
        /// Each mapping of each property goes to the first bucket that matches, checked in this
        /// order: attribute, specification, a field on the product, then custom mappings under the
        /// property name. Because the check runs per mapping, a property with several mappings can
        /// land in several buckets. For example, a property with mappings "_Attribute" and
        /// "ProductContent" ends up in both the attribute and the core product lookups.
        /// </summary>
        private void PrepareProperties()
        {
            if (this.PimProperties.Total == 0)
            {
                return;
            }

            foreach (var property in this.PimProperties.Entities)
            {
                this.pimPropertyIds.Add(property.Key);
                // Properties that share a name overwrite each other here, so the one read last
                // wins.
                this.pimPropertiesByName[property.Value.Name] = property.Value;

                foreach (var mapping in property.Value.Mappings)
                {
                    if (Attribute.EqualsCaseInsensitive(mapping.MappedToIscField))
                    {
                        this.pimAttributes[property.Key] = (property.Value, mapping);
                        // Recorded before the loop below, which then adds no value ids for this
                        // property.
                        if (property.Value.PropertyValues.Count == 0)
                        {
                            this.AttributesWithoutPropertyValues.Add(property.Key);
                        }

                        foreach (var value in property.Value.PropertyValues)
                        {
                            this.pimAttributeValueIds[value.Id] = (value, property.Value);
                        }

                        continue;
                    }

                    if (Specification.EqualsCaseInsensitive(mapping.MappedToIscField))
                    {
                        this.pimSpecifications[property.Key] = property.Value;

                        continue;
                    }

                    // The lookup ignores case, but the key stored next is the mapping's own
                    // spelling.
                    if (productClassProperties.TryGetValue(mapping.MappedToIscField, out var type))
                    {
                        this.pimCoreProductProperties[mapping.MappedToIscField] = (property.Value, mapping, type);

                        continue;
                    }

                    if (!this.customPropertyMappings.TryGetValue(property.Value.Name, out var list))
                    {
                        list = new List<PropertyMappingProto>();
                        this.customPropertyMappings[property.Value.Name] = list;
                    }

                    list.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Keeps only categories whose taxonomy is found in the website id map. The map runs from
        /// website id to taxonomy id, so a taxonomy id is found the reverse way; the flag that
        /// TryGetValue gives back says only that.
        /// </summary>
        internal void PrepareFilteredCategories(IdMap websiteIdMap)
        {
            // Sized for all categories, since at most that many can pass the filter.
            var filteredCategories = new Dictionary<Guid, CategoryProto>(this.PimAllCategories.Entities.Count);

            foreach (var category in this.PimAllCategories.Entities)
            {
                if (websiteIdMap.TryGetValue(category.Value.TaxonomyId, out _, out bool isReverse))
                {
                    filteredCategories[category.Key] = category.Value;
                }
            }

            this.PimFilteredCategories = filteredCategories;
        }
    }
}
