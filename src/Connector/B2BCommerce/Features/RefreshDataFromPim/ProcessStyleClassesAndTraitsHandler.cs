/*
 * Builds the style data of the B2B commerce store (style classes, style traits and trait values)
 * from PIM data. It also links each product to its style class or to its trait values. Process
 * picks one of two paths for each product by the variant swatch feature flag. Without the flag,
 * three steps read rows from data-set tables and get or create entities by keys taken from the
 * product and the row. With the flag, ProcessVariantTypes first syncs style classes from PIM
 * variant types in batches and saves each batch. ProcessVariantSwatches then only links products
 * to those records, through ids that match the PIM ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.Connector.B2BCommerce.Extensions;
using Jalnotec.Pim.Connector.B2BCommerce.Services;
using Jalnotec.Pim.Data.Protos;
using Jalnotec.Core.Interfaces.Data;
using Newtonsoft.Json;
using System.Diagnostics;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Data;
using Microsoft.EntityFrameworkCore;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim
{
    internal static class ProcessStyleClassesAndTraitsHandler
    {
        internal static void Process(Product product, ProductStyleClassesAndTraitsContext context)
        {
            // The table-based steps run in this order. Traits for the product's class are set up
            // first, then their values, then the variant's own selections. The later steps look up
            // the same class and traits by the same ErpNumber and DisplayName keys.
            if (!context.JobContext.FeatureFlags.UsesVariantSwatches())
            {
                ProcessStyleTraitDataTable(product, context);
                ProcessStyleTraitValueDataTable(product, context);
                ProcessProductStyleTraitValueDataTable(product, context);
            }
            else
            {
                ProcessVariantSwatches(product, context);
            }
        }

        /// <summary>
        /// The swatch path creates no style entities. It only points a product at records that
        /// ProcessVariantTypes has already written under PIM ids.
        /// </summary>
        internal static void ProcessVariantSwatches(Product product, ProductStyleClassesAndTraitsContext context)
        {
            Guid? productClassId = context.JobContext.GetVariantIdForProductNumber(product.ErpNumber);
            // A product with no variant type is returned untouched, so any class or trait values
            // it already has are kept.
            if (productClassId == null) {
                return;
            }

            // If the class is not in ExistingStyleClasses, styleClass stays null. A parent then
            // gets the id but a null navigation, and a variant gets no trait values.
            context.JobContext.ExistingStyleClasses.TryGetValue((Guid)productClassId, out var styleClass);

            // This is a Style Parent
            if (product.StyleParentId == null) {
                product.StyleClassId = productClassId;
                product.StyleClass = styleClass;
                // A parent carries the class and no trait values of its own. The values are
                // cleared on every run, so stale selections from an earlier run do not survive.
                product.StyleTraitValues.Clear();
            }
            // This is a Style / Variant
            else {
                // A variant is linked through its trait values, not through a class. It is reset
                // before its values are rebuilt, so if the table is missing below, it ends with no
                // class and no values.
                product.StyleClassId = null;
                product.StyleClass = null;
                product.StyleTraitValues.Clear();

                if (!context.Data.TryGetTableFromDataSet("ProductStyleTraitValue", true, out DataTable dataTable)) {
                    return;
                }

                VariantTypeProto pimStyleClass = context.JobContext.PimVariantTypes.GetEntityRecordForId((Guid)productClassId);

                // Each row is checked against every property of the variant type. A row counts
                // only for the properties whose PIM DisplayName equals the row's DisplayName,
                // ignoring case. Rows matching no property add nothing.
                foreach (DataRow row in JalnotecPimRefreshService.DataRowsForProduct(dataTable, product))
                {
                    foreach (VariantTypePropertyProto variantProperty in pimStyleClass.VariantTypeProperties)
                    {
                        PropertyProto property = context.JobContext.PimProperties.GetEntityRecordForId(variantProperty.PropertyId);

                        if (!property.DisplayName.EqualsIgnoreCase(row.ParseColumnValue("DisplayName", string.Empty))) {
                            continue;
                        }

                        string productPropertyValue = row.ParseColumnValue("Value", string.Empty);
                        if (string.IsNullOrEmpty(productPropertyValue))
                        {
                            context.JobContext.Logger.Warning("Trait value was empty for property " + property.Name + " on product " + product.ErpNumber);
                        }
                        else {
                            // The trait is found by the variant type property id, because
                            // ProcessVariantTypes gives each StyleTrait the same id as its
                            // VariantTypePropertyProto.
                            StyleTrait styleTrait = styleClass?.StyleTraits.First(o => o.Id == variantProperty.Id);
                            // The value text is matched ignoring case, so a row value of "red"
                            // links to a stored "Red". A value with no match is skipped without a
                            // log entry.
                            StyleTraitValue? styleTraitValue = styleTrait?.StyleTraitValues.FirstOrDefault(o => o.Value.EqualsIgnoreCase(productPropertyValue));

                            if (styleTraitValue != null) {
                                product.StyleTraitValues.Add(styleTraitValue);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This runs once for the job, not once per product. It returns at once when the flag is
        /// off or PIM sent no variant types.
        /// </summary>
        internal static async Task ProcessVariantTypes(DataContext context, IUnitOfWork unitOfWork, int batchSize = 500)
        {
            // Check the FeatureFlag is enabled too before allowing
            if (context.PimVariantTypes.Entities.Count == 0 || !context.FeatureFlags.UsesVariantSwatches()) {
                return;
            }

            long total = context.PimVariantTypes.Total;
            int batches = total.GetNumberOfBatches(batchSize);

            // These three lists gather every id seen across all batches, not only the current one.
            // After the loop they tell the delete step which records to keep.
            List<Guid> variantTypesInBatch = new(context.PimVariantTypes.Entities.Count);
            List<Guid> variantPropertiesInBatch = new();
            List<Guid> variantPropertyValuesInBatch = new();

            IRepository<StyleClass> styleClassRepository = unitOfWork.GetRepository<StyleClass>();
            IRepository<StyleTrait> styleTraitRepository = unitOfWork.GetRepository<StyleTrait>();
            IRepository<StyleTraitValue> styleTraitValueRepository = unitOfWork.GetRepository<StyleTraitValue>();

            var stopWatch = Stopwatch.StartNew();

            // Loop through batches
            for (int index = 0; index < batches; index++)
            {
                // Cancellation is checked once per batch. Work already saved by earlier batches
                // stays saved.
                context.CancellationToken.ThrowIfCancellationRequested();

                int batch = index + 1;
                context.Logger.Info($"Start variant type / style class sync of {total} records, batch {batch} of {batches}");
                stopWatch.Restart();

                // Get styleClasses and their traits/traitvalues to compare
                Guid[] idsInBatch = context.PimVariantTypes.Entities
                    .Values.Skip(index * batchSize)
                    .Take(batchSize)
                    .Select(o => o.Id)
                    .ToArray();
                    
                // The traits and trait values are loaded together with the classes. The
                // get-or-create lookups below can then match existing children in memory.
                Dictionary<Guid, StyleClass?> existingStyleClasses = await styleClassRepository
                    .GetTable()
                    .Where(o => idsInBatch.Contains(o.Id))
                    .Include(o => o.StyleTraits).ThenInclude(o => o.StyleTraitValues)
                    .ToDictionaryAsync(o => o.Id, context.CancellationToken);
                

                foreach (Guid id in idsInBatch) {
                    VariantTypeProto pimVariantType = context.PimVariantTypes.Entities[id];
                    variantTypesInBatch.Add(pimVariantType.Id);

                    string newName = pimVariantType.Name;

                    // Get or create the style class, update Name
                    if (!existingStyleClasses.TryGetValue(pimVariantType.Id, out var styleClass)) {
                        // The StyleClass gets the PIM variant type id. The swatch path later finds
                        // it through GetVariantIdForProductNumber.
                        styleClass = new()
                        {
                            Id = id,
                            Name = newName,
                        };
                        styleClassRepository.Insert(styleClass);
                    }
                    // Name, description and active state are overwritten for existing classes too,
                    // so PIM stays the source of these fields.
                    styleClass.Name = newName;
                    styleClass.Description = pimVariantType.Description;
                    styleClass.IsActive = true;


                    Dictionary<Guid, StyleTrait> existingTraitsById = styleClass.StyleTraits.ToDictionary(o => o.Id);
                    foreach (var variantProperty in pimVariantType.VariantTypeProperties)
                    {
                        variantPropertiesInBatch.Add(variantProperty.Id);

                        // Get or create the style trait, update .Name, .SortOrder, .DisplayType and .NumberOfSwatchesVisible
                        if (!existingTraitsById.TryGetValue(variantProperty.Id, out var styleTrait)) {
                            // The Name set here is only a placeholder. It is replaced by the
                            // property's DisplayName a few lines below, which is also the name the
                            // swatch path matches rows against.
                            styleTrait = new()
                            {
                                Id = variantProperty.Id,
                                Name = newName,
                                StyleClassId = styleClass.Id,
                            };

                            // The new trait is added to the class collection as well as inserted.
                            // Later lookups in the same batch then see it.
                            styleClass.StyleTraits.Add(styleTrait);
                            styleTraitRepository.Insert(styleTrait);
                        }

                        PropertyProto property = context.PimProperties.GetEntityRecordForId(variantProperty.PropertyId);
                        styleTrait.Name = property.DisplayName;
                        styleTrait.SortOrder = variantProperty.SortOrder;
                        // DisplayType and SwatchType store the enum member names as strings.
                        styleTrait.DisplayType = variantProperty.DisplayStyle.ToString();
                        styleTrait.UnselectedValue = variantProperty.UnselectedValue;
                        styleTrait.NumberOfSwatchesVisible = variantProperty.NumberofSwatchesVisible;
                        styleTrait.DisplayTextWithSwatch = variantProperty.ShowSwatchDescription;


                        Dictionary<Guid, StyleTraitValue> existingTraitValuesById = styleTrait.StyleTraitValues.ToDictionary(o => o.Id);
                        foreach (var variantPropertyValue in variantProperty.VariantTypePropertyValues)
                        {
                            variantPropertyValuesInBatch.Add(variantPropertyValue.Id);

                            // Get or create the style trait value, update .Value, .SortOrder and .Description
                            if (!existingTraitValuesById.TryGetValue(variantPropertyValue.Id, out var styleTraitValue))
                            {
                                // The Value set here is replaced below by the linked PIM property
                                // value, once that value is found.
                                styleTraitValue = new()
                                {
                                    Id = variantPropertyValue.Id,
                                    StyleTraitId = styleTrait.Id,
                                    Value = variantPropertyValue.Name,
                                };

                                styleTrait.StyleTraitValues.Add(styleTraitValue);
                                styleTraitValueRepository.Insert(styleTraitValue);
                            }

                            // A variant value that points at a value missing from its property
                            // stops the whole sync. The current batch is not saved, because
                            // SaveAsync only runs after the batch loop body.
                            if (!property.PropertyValuesById.TryGetValue(variantPropertyValue.PropertyValueId, out var propertyValue))
                            {
                                throw new InvalidDataException("Unable to locate PIM property value from variant type property " + variantProperty.Id);
                            }

                            
                            styleTraitValue.SortOrder = variantPropertyValue.SortOrder;
                            styleTraitValue.Value = propertyValue.Value;
                            styleTraitValue.Description = variantPropertyValue.SwatchDescription;
                            // The leading '#' is stripped, so "#FF0000" is stored as "FF0000".
                            // Codes without '#' are kept as they are.
                            styleTraitValue.SwatchColorValue = variantPropertyValue.SwatchHexCode.TrimStart('#');
                            // Swatch images are resolved through the variant type context from the
                            // asset id.
                            styleTraitValue.SwatchImageValue = context.PimVariantTypes.Context.GetImageForId(variantPropertyValue.AssetId);
                            styleTraitValue.SwatchType = variantPropertyValue.SwatchType.ToString();
                        }
                    }
                }

                // Flush changes per batch
                await unitOfWork.SaveAsync(context.CancellationToken);

                context.Logger.Info($"End variant type / style class sync for batch {batch}, {stopWatch.ElapsedMilliseconds} ms");
            }
            stopWatch.Stop();

            // With deletes disabled, records that PIM no longer sends stay in place, though each
            // synced class is still set active.
            if (context.RefreshJobParameters.DisableDataDeletes)
            {
                return;
            }

            // Delete only those not in the batch
            var logger = context.Logger;
            var token = context.CancellationToken;
            // Classes are handled first, then traits, then values. Each call gets the full list of
            // ids seen in every batch.
            await UnitOfWorkHelper.DeleteEntities<StyleClass>(variantTypesInBatch, unitOfWork, logger, batchSize, token);
            await UnitOfWorkHelper.DeleteEntities<StyleTrait>(variantPropertiesInBatch, unitOfWork, logger, batchSize, token);
            await UnitOfWorkHelper.DeleteEntities<StyleTraitValue>(variantPropertyValuesInBatch, unitOfWork, logger, batchSize, token);
        }

        private static void ProcessStyleTraitDataTable(Product product, ProductStyleClassesAndTraitsContext context)
        {
            // The class is keyed by the product's own ErpNumber, so each product with StyleTrait
            // rows becomes its own style parent.
            if (!context.Data.TryGetTableFromDataSet("StyleTrait", true, out DataTable dataTable)) {
                return;
            }

            var rowsToProcess = JalnotecPimRefreshService.DataRowsForProduct(dataTable, product);
            // With no rows, nothing is created or changed, and the product keeps its current
            // StyleClassId.
            if (!rowsToProcess.Any()) {
                return;
            }

            StyleClass styleClass = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleClass>(
                product.ErpNumber);
            styleClass.Description = product.ShortDescription;
            styleClass.IsActive = true;

            // Only the foreign key is set here. The navigation property is not assigned.
            product.StyleClassId = styleClass.Id;

            List<StyleTrait> styleTraits = new();
            foreach (DataRow row in rowsToProcess)
            {
                // Traits are keyed by class id and the row's DisplayName. Two rows with the same
                // DisplayName resolve to one trait, which appears twice in styleTraits, and the
                // later row's Description and SortOrder win.
                StyleTrait styleTrait = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleTrait>(
                    styleClass.Id,
                    row.ParseColumnValue("DisplayName", string.Empty));
                styleTrait.Description = row.ParseColumnValue("Name", string.Empty);
                styleTrait.SortOrder = row.ParseColumnValue("SortOrder", 0);

                styleTraits.Add(styleTrait);
            }

            // The class's trait collection is reconciled against the traits built from this
            // product's rows.
            context.JalnotecPimRefreshEntityManager.SyncCollection(styleClass.StyleTraits, styleTraits, true);
        }

        private static void ProcessStyleTraitValueDataTable(Product product, ProductStyleClassesAndTraitsContext context)
        {
            if (!context.Data.TryGetTableFromDataSet("StyleTraitValue", true, out DataTable dataTable)) {
                return;
            }

            // Values are grouped per trait, so each trait's collection is synced once with all of
            // its values from this product's rows.
            Dictionary<StyleTrait, List<StyleTraitValue>> styleClassTraitValues = new();
            foreach (DataRow row in JalnotecPimRefreshService.DataRowsForProduct(dataTable, product))
            {
                // This is the same ErpNumber key used by ProcessStyleTraitDataTable, so it
                // resolves to the class set up in that step.
                StyleClass styleClass = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleClass>(
                    product.ErpNumber);

                StyleTrait styleTrait = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleTrait>(
                    styleClass.Id,
                    row.ParseColumnValue("DisplayName", string.Empty));

                StyleTraitValue styleTraitValue = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleTraitValue>(
                    styleTrait.Id,
                    row.ParseColumnValue("Value", string.Empty));
                styleTraitValue.SortOrder = row.ParseColumnValue("SortOrder", 0);
                styleTraitValue.IsDefault = row.ParseColumnValue("IsDefault", false);

                if (styleClassTraitValues.ContainsKey(styleTrait))
                {
                    styleClassTraitValues[styleTrait].Add(styleTraitValue);
                }
                else
                {
                    styleClassTraitValues.Add(styleTrait, new List<StyleTraitValue>
                    {
                        styleTraitValue
                    });
                }
            }

            // Only traits that have at least one row here are synced. Traits with no value rows
            // keep their value collections unchanged.
            foreach (KeyValuePair<StyleTrait, List<StyleTraitValue>> styleTraitAndValues in styleClassTraitValues)
            {
                context.JalnotecPimRefreshEntityManager.SyncCollection(styleTraitAndValues.Key.StyleTraitValues, styleTraitAndValues.Value, true);
            }
        }

        private static void ProcessProductStyleTraitValueDataTable(Product product, ProductStyleClassesAndTraitsContext context)
        {
            // Only variants get trait value selections. Parents have their own style structure
            // built by the two steps above.
            if (product.StyleParent == null
                || !context.Data.TryGetTableFromDataSet("ProductStyleTraitValue", true, out DataTable dataTable)) {
                return;
            }

            List<StyleTraitValue> styleTraitValues = new();
            foreach (DataRow row in JalnotecPimRefreshService.DataRowsForProduct(dataTable, product))
            {
                // The class key is the parent's ErpNumber, not the variant's, so the variant's
                // selections point at values under the parent's traits.
                StyleClass styleClass = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleClass>(
                    product.StyleParent.ErpNumber);

                StyleTrait styleTrait = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleTrait>(
                    styleClass.Id,
                    row.ParseColumnValue("DisplayName", string.Empty));

                StyleTraitValue styleTraitValue = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleTraitValue>(
                    styleTrait.Id,
                    row.ParseColumnValue("Value", string.Empty));

                styleTraitValues.Add(styleTraitValue);
            }

            // The list is passed even when it is empty, so the variant's trait values are always
            // reconciled against this product's rows. This call passes false where the two steps
            // above pass true.
            context.JalnotecPimRefreshEntityManager.SyncCollection(product.StyleTraitValues, styleTraitValues, false);
        }
    }
}
