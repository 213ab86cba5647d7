namespace Jalnotec.Pim.Connector.B2BCommerce.Postprocessors
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Jalnotec.Data.Entities;
    using Jalnotec.Integration.WebService.Interfaces;
    using Jalnotec.Pim.Connector.B2BCommerce.Http.Requests;
    using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
    using Jalnotec.Pim.Data.Protos;

    /// <summary>
    /// Holds the state of a refresh job.
    /// </summary>
    public class JobContextPostprocessorJalnotecPimRefresh
    {
        /// <summary>
        /// The <see cref="ResultSetWithContextProto{TProtoType,TContextType}" />
        /// will contain a list of all <see cref="PropertyProto" />
        /// </summary>
        internal static readonly EntityCollection<PropertyProto, PropertySyncContextProto> EmptyProperties = new EntityCollection<PropertyProto, PropertySyncContextProto>(new ResultSetWithContextProto<PropertyProto, PropertySyncContextProto>());
        /// <summary>
        /// The <see cref="ResultSetWithContextProto{TProtoType,TContextType}" />
        /// will contain a list of all <see cref="VariantTypeProto" />
        /// </summary>
        internal static readonly EntityCollection<VariantTypeProto, VariantTypeSyncContextProto> EmptyVariantTypes = new EntityCollection<VariantTypeProto, VariantTypeSyncContextProto>(new ResultSetWithContextProto<VariantTypeProto, VariantTypeSyncContextProto>());
        /// <summary>
        /// Gets the default state of the job - with default values and no variant types or properties.
        /// </summary>
        public static readonly JobContextPostprocessorJalnotecPimRefresh Default = new JobContextPostprocessorJalnotecPimRefresh(new FeatureFlagsResponse(), default(IJalnotecPimRefreshParameterProvider.RefreshJobParameters), EmptyProperties, EmptyVariantTypes, VoidJobLogger.Default, CancellationToken.None);
        /// <summary>
        /// Keyed by product number; a later call for the same number overwrites the earlier variant
        /// type, so only the last one added is kept.
        /// </summary>
        private readonly Dictionary<string, Guid> productNumberToVariantTypePimGuid = new Dictionary<string, Guid>();

        /// <summary>
        /// Null until the first call to UsesVariantSwatches, then holds the cached flag so the
        /// dictionary lookup runs once per context.
        /// </summary>
        private bool? usesVariantSwatches;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobContextPostprocessorJalnotecPimRefresh" /> class.
        /// </summary>
        /// <param name="featureFlags">The value of which features are enabled within this refresh.</param>
        /// <param name="refreshJobParameters">The parameters/overrides for the current refresh job.</param>
        /// <param name="pimProperties">The properties that will be synced from PIM.</param>
        /// <param name="pimVariantTypes">The variant types that will be synced from PIM.</param>
        /// <param name="logger">The <see cref="IJobLogger" /> for the refresh process.</param>
        /// <param name="cancellationToken">The cancellation token that can be used to interrupt the data import process.</param>
        /// <exception cref="ArgumentNullException"><paramref name="featureFlags"/> is null.</exception>
        public JobContextPostprocessorJalnotecPimRefresh(
            FeatureFlagsResponse featureFlags,
            IJalnotecPimRefreshParameterProvider.RefreshJobParameters refreshJobParameters,
            EntityCollection<PropertyProto, PropertySyncContextProto> pimProperties,
            EntityCollection<VariantTypeProto, VariantTypeSyncContextProto> pimVariantTypes,
            IJobLogger logger,
            CancellationToken cancellationToken)
        {
            // Feature flags are required because UsesVariantSwatches reads them without a null
            // check; the other arguments are stored as given, even when null.
            this.FeatureFlags = featureFlags ?? throw new ArgumentNullException(nameof(featureFlags));
            this.RefreshJobParameters = refreshJobParameters;
            this.PimProperties = pimProperties;
            this.PimVariantTypes = pimVariantTypes;
            this.CancellationToken = cancellationToken;
            this.Logger = logger;
        }

        /// <summary>
        /// Gets a dictionary of <see cref="StyleTrait.Guid"/>
        /// mapped to their <see cref="StyleClass"/>.
        /// </summary>
        /// <seealso cref="JobContextPostprocessorJalnotecPimRefresh.UsesVariantSwatches" />
        public IReadOnlyDictionary<Guid, StyleClass> ExistingStyleClasses { get; set; } = new Dictionary<Guid, StyleClass>();

        /// <inheritdoc cref="FeatureFlagsResponse"/>
        public FeatureFlagsResponse FeatureFlags { get; }

        /// <summary>
        /// Gets the parameters/overrides for the current refresh job.
        /// </summary>
        public IJalnotecPimRefreshParameterProvider.RefreshJobParameters RefreshJobParameters { get; }

        /// <inheritdoc cref="PropertyProto"/>
        public EntityCollection<PropertyProto, PropertySyncContextProto> PimProperties { get; }

        /// <inheritdoc cref="VariantTypeProto"/>
        /// <seealso cref="UsesVariantSwatches" />
        public EntityCollection<VariantTypeProto, VariantTypeSyncContextProto> PimVariantTypes { get; }

        /// <summary>
        /// Gets the cancellation token that can be used to interrupt the refresh.
        /// </summary>
        public CancellationToken CancellationToken { get; }

        /// <summary>
        /// Gets the logger for the refresh process.
        /// </summary>
        public IJobLogger Logger { get; }


        /// <summary>
        /// Gets whether the variant swatches flag is enabled or not.
        /// </summary>
        /// <returns><c>True</c> when the variant swatches flag is enabled; otherwise <c>False.</c></returns>
        public bool UsesVariantSwatches()
        {
            // The first call reads the flag and stores it; later calls return the stored value
            // even if FeatureFlags has changed since.
            return this.usesVariantSwatches ?? (this.usesVariantSwatches = FeatureFlags.UsesVariantSwatches()).Value;
        }

        /// <summary>
        /// Records the variant type for a product number within the current batch. A null id is
        /// ignored, so it never clears an earlier entry for that number.
        /// </summary>
        public void AddVariantTypeForProductNumber(string productNumber, Guid? pimVariantTypeId)
        {
            if (pimVariantTypeId is null) return;
            this.productNumberToVariantTypePimGuid[productNumber] = pimVariantTypeId.Value;
        }

        /// <summary>
        /// Empties the product-to-variant-type map so entries from one batch are not seen by the
        /// next; other state is kept.
        /// </summary>
        public void ClearJobBatch()
        {
            this.productNumberToVariantTypePimGuid.Clear();
        }

        /// <summary>
        /// Gets the variant type for a given product number.
        /// </summary>
        /// <param name="productNumber">The product number to look up.</param>
        /// <returns>A <see cref="Nullable{Guid}" /> containing the variant type pim guid associated with the given product number.</returns>
        public Guid? GetVariantIdForProductNumber(string productNumber)
        {
            // Returns null both for unknown product numbers and for products whose variant type id
            // was null when added.
            if (this.productNumberToVariantTypePimGuid.TryGetValue(productNumber, out var variantTypePimGuid))
            {
                return variantTypePimGuid;
            }

            return null;
        }
    }
}
