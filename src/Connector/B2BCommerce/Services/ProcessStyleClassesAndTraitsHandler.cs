/*
 * Maps PIM product style data onto the commerce StyleClass, StyleTrait and StyleTraitValue
 * entities. Process handles one product. When variant swatches are off, it rebuilds classes,
 * traits and values from the StyleTrait, StyleTraitValue and ProductStyleTraitValue tables, in
 * that order, so later tables resolve entities the earlier ones created. When swatches are on, it
 * links the product to trait values that ProcessVariantTypes has already written from the PIM
 * variant types. ProcessVariantTypes syncs those types in batches and reuses PIM ids as entity
 * ids. Those shared ids are what the per-product lookups depend on.
 */
using Jalnotec.Data.Entities;
using Jalnotec.Pim.Connector.B2BCommerce.Extensions;
using Jalnotec.Pim.Data;
using Jalnotec.Pim.Data.Protos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;

namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
    internal class ProcessStyleClassesAndTraitsHandler
    {
        internal static void Process(Product product, ProductStyleClassesAndTraitsContext context)
        {
            // Default systems that don't use variant swatches just update and return.
            if (!context.JobContext.UsesVariantSwatches())
            {
                // This order matters: each later step finds its class and trait through
                // GetOrCreateEntity with the same keys the earlier step used.
                ProcessStyleTraitDataTable(product, context);
                ProcessStyleTraitValueDataTable(product, context);
                ProcessProductStyleTraitValueDataTable(product, context);
                return;
            }

            // The style class comes from the product's variant assignment, not from the data
            // tables. A product with no variant gets a null StyleClassId.
            product.StyleClassId = context.JobContext.GetVariantIdForProductNumber(product.ErpNumber);

            // Existing links are cleared first, so the product ends up holding only the trait
            // values matched below, or none if any early return is taken.
            product.StyleTraitValues.Clear();

            if (product.StyleClassId == null)
            {
                return;
            }

            if (!context.Data.TryGetTableFromDataSet("ProductStyleTraitValue", true, out var dataTable))
            {
                return;
            }

            // Only the rows belonging to this product are considered.
            var productRows = JalnotecPimRefreshService.DataRowsForProduct(dataTable, product);

            // Throws ArgumentException if the variant type is not in the PIM collection.
            var variantType = context.JobContext.PimVariantTypes.GetEntityRecordForId(product.StyleClassId.Value);

            context.JobContext.ExistingStyleClasses.TryGetValue(product.StyleClassId.Value,
                out var styleClass);

            foreach (var row in productRows)
            {
                // Each row names a property by its display name. It is compared with every
                // property of the variant type, ignoring case.
                var propertyDisplayName = row.ParseColumnValue("DisplayName", string.Empty);

                foreach (var variantProperty in variantType.VariantTypeProperties)
                {
                    // Throws if the variant property points to a PIM property that is not loaded.
                    var pimProperty = context.JobContext.PimProperties.GetEntityRecordForId(variantProperty.PropertyId);

                    if (!pimProperty.DisplayName.EqualsIgnoreCase(propertyDisplayName))
                    {
                        continue;
                    }

                    var productPropertyValue = row.ParseColumnValue("Value", string.Empty);

                    // An empty value is logged as a warning and skipped, so the product simply
                    // gets no value for that trait.
                    if (productPropertyValue == null || productPropertyValue.Length < 1)
                    {
                        context.JobContext.Logger.Warning($"Trait value was empty for property {pimProperty.Name} on product {product.ErpNumber}");
                        continue;
                    }

                    // The trait is found by the variant type property Id, which
                    // ProcessVariantTypes uses as the StyleTrait Id. The value is matched by its
                    // text, ignoring case. First throws if no trait has that Id. An unmatched
                    // value yields null and is skipped.
                    var traitValue = styleClass.StyleTraits.First(o => o.Id == variantProperty.Id)
                        .StyleTraitValues.FirstOrDefault(o => o.Value.EqualsIgnoreCase(productPropertyValue));

                    if (traitValue != null)
                    {
                        product.StyleTraitValues.Add(traitValue);
                    }
                }
            }
        }

        /// <summary>
        /// Upserts one StyleClass per PIM variant type, with a trait per variant property and a
        /// value per property value. It saves after each batch, then deletes the traits and classes
        /// whose ids were not seen.
        /// </summary>
        internal static async System.Threading.Tasks.Task ProcessVariantTypes(Postprocessors.JobContextPostprocessorJalnotecPimRefresh context, Interfaces.IJalnotecPimRefreshEntityManager entityManager, int batchSize = 1000)
        {
            // With no variant types it returns before the delete step, so nothing is removed in
            // that case.
            if (context.PimVariantTypes.Entities.Count == 0)
            {
                return;
            }

            var total = context.PimVariantTypes.Total;
            // The batch count is derived from Total, while each batch slices the loaded Entities.
            // For example, index 2 with batchSize 1000 skips 2000 values and takes up to 1000.
            var batches = total.GetNumberOfBatches(batchSize);

            // These lists grow across all batches. The delete step relies on them holding every id
            // seen in the whole run.
            var variantTypesInBatch = new List<Guid>(context.PimVariantTypes.Entities.Count);
            var variantPropertiesInBatch = new List<Guid>();

            var styleClassRepository = entityManager.UnitOfWork.GetRepository<StyleClass>();

            var stopWatch = System.Diagnostics.Stopwatch.StartNew();

            for (var index = 0; index < batches; index++)
            {
                // Cancellation is checked once per batch, so an already saved batch stays saved.
                context.CancellationToken.ThrowIfCancellationRequested();

                var batch = index + 1;

                context.Logger.Info($"Start variant type / style class sync of {total} records, batch {batch} of {batches}");
                stopWatch.Restart();

                var idsInBatch = context.PimVariantTypes.Entities.Values
                    .Skip(index * batchSize)
                    .Take(batchSize)
                    .Select(o => o.Id)
                    .ToArray();

                // Traits and their values are loaded eagerly, so the FirstOrDefault lookups below
                // find existing children instead of creating duplicates.
                var existingEntities = await styleClassRepository
                    .GetTable()
                    .Where(o => idsInBatch.Contains(o.Id))
                    .Include(o => o.StyleTraits.Select(p => p.StyleTraitValues))
                    .ToDictionaryAsync(o => o.Id, context.CancellationToken);


                foreach (var id in idsInBatch)
                {
                    var variantType = context.PimVariantTypes.Entities[id];

                    variantTypesInBatch.Add(variantType.Id);

                    var styleClassName = variantType.Name;

                    // A new class takes the variant type's Id, so the next run finds it again and
                    // products can link to it by that Id.
                    if (!existingEntities.TryGetValue(variantType.Id, out var styleClass))
                    {
                        styleClass = entityManager.CreateEntity<StyleClass>(styleClassName);
                        styleClass.Id = variantType.Id;
                    }

                    styleClass.Name = styleClassName;
                    styleClass.Description = variantType.Description;
                    // Every class present in PIM is marked active on each run.
                    styleClass.IsActive = true;

                    foreach (var variantTypeProperty in variantType.VariantTypeProperties)
                    {
                        variantPropertiesInBatch.Add(variantTypeProperty.Id);

                        // Traits are matched by the PIM variant property Id, not by name, so
                        // renaming a property updates the trait instead of replacing it.
                        var styleTrait = styleClass.StyleTraits.FirstOrDefault(o => o.Id == variantTypeProperty.Id);

                        if (styleTrait == null)
                        {
                            styleTrait = entityManager.CreateEntity<StyleTrait>(styleClass.Id, styleClassName);
                            styleTrait.Id = variantTypeProperty.Id;
                            styleClass.StyleTraits.Add(styleTrait);
                        }


                        // The trait name comes from the PIM property's DisplayName. Process later
                        // matches rows against this same DisplayName.
                        var pimProperty = context.PimProperties.GetEntityRecordForId(variantTypeProperty.PropertyId);


                        styleTrait.Name = pimProperty.DisplayName;

                        styleTrait.SortOrder = variantTypeProperty.SortOrder;
                        // DisplayStyle and SwatchType are stored as their enum names.
                        styleTrait.DisplayType = variantTypeProperty.DisplayStyle.ToString();
                        styleTrait.UnselectedValue = variantTypeProperty.UnselectedValue;
                        styleTrait.NumberOfSwatchesVisible = variantTypeProperty.NumberofSwatchesVisible;
                        styleTrait.DisplayTextWithSwatch = variantTypeProperty.ShowSwatchDescription;

                        foreach (var variantTypePropertyValue in variantTypeProperty.VariantTypePropertyValues)
                        {
                            var styleTraitValue = styleTrait.StyleTraitValues.FirstOrDefault(o => o.Id == variantTypePropertyValue.Id);

                            if (styleTraitValue == null)
                            {
                                styleTraitValue = entityManager.CreateEntity<StyleTraitValue>(styleTrait.Id, variantTypePropertyValue.Name);
                                styleTraitValue.Id = variantTypePropertyValue.Id;
                                styleTrait.StyleTraitValues.Add(styleTraitValue);
                            }

                            var pimPropertyValue = pimProperty.PropertyValues.FirstOrDefault(o =>
                                o.Id == variantTypePropertyValue.PropertyValueId);

                            if (pimPropertyValue == null)
                            {
                                // A missing property value aborts the whole run. Batches already
                                // saved stay in the database.
                                throw new InvalidDataException(
                                    $"Unable to locate PIM property value from variant type property {variantTypeProperty.Id}");
                            }

                            styleTraitValue.SortOrder = variantTypePropertyValue.SortOrder;
                            // Value is copied from the PIM property value. Process matches product
                            // rows against this text.
                            styleTraitValue.Value = pimPropertyValue.Value;
                            styleTraitValue.Description = variantTypePropertyValue.SwatchDescription;
                            // A leading '#' is removed, so "#1A2B3C" is stored as "1A2B3C".
                            styleTraitValue.SwatchColorValue = variantTypePropertyValue.SwatchHexCode.TrimStart('#');
                            styleTraitValue.SwatchImageValue = context.PimVariantTypes.Context.GetImageForId(variantTypePropertyValue.AssetId);
                            styleTraitValue.SwatchType = variantTypePropertyValue.SwatchType.ToString();
                        }
                    }

                }


                // Saving per batch keeps each unit of work small, and every batch's changes are
                // kept before the next one starts.
                await entityManager.UnitOfWork.SaveAsync(context.CancellationToken);


                context.Logger.Info($"End variant type / style class sync for batch {batch}, {stopWatch.ElapsedMilliseconds} ms");
            }

            // Here we remove any records in the database that no longer exist in PIM

            stopWatch.Restart();
            context.Logger.Info("Start variant type / style class deletes");

            // Traits are deleted before classes, so no surviving trait is left pointing at a class
            // being removed. Only ids absent from every batch are deleted.
            entityManager.UnitOfWork.GetRepository<StyleTrait>().BatchDelete(o => !variantPropertiesInBatch.Contains(o.Id), batchSize, 90);

            styleClassRepository.BatchDelete(o => !variantTypesInBatch.Contains(o.Id), batchSize, 90);

            // The deletes are saved together after both BatchDelete calls.
            await entityManager.UnitOfWork.SaveAsync(context.CancellationToken);

            stopWatch.Stop();
            context.Logger.Info($"End variant type / style class deletes, {stopWatch.ElapsedMilliseconds} ms");



        }


        /// <summary>
        /// Builds one style class per product, found or created by the product's ErpNumber. Each
        /// row becomes a trait keyed by its DisplayName, with Name as the description and a sort
        /// order.
        /// </summary>
        private static void ProcessStyleTraitDataTable(Product product, ProductStyleClassesAndTraitsContext context)
        {
            if (!context.Data.TryGetTableFromDataSet("StyleTrait", true, out var dataTable))
            {
                return;
            }

            var productRows = JalnotecPimRefreshService.DataRowsForProduct(dataTable, product);

            // With no rows the product's StyleClassId is left as it was.
            if (!productRows.Any())
            {
                return;
            }

            var productStyleClass = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleClass>(product.ErpNumber);
            productStyleClass.Description = product.ShortDescription;
            productStyleClass.IsActive = true;

            // The product is pointed at its own style class.
            product.StyleClassId = productStyleClass.Id;

            var traits = new List<StyleTrait>();

            foreach (var row in productRows)
            {
                var trait = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleTrait>(productStyleClass.Id, row.ParseColumnValue("DisplayName", string.Empty));

                trait.Description = row.ParseColumnValue("Name", string.Empty);
                trait.SortOrder = row.ParseColumnValue("SortOrder", 0);

                traits.Add(trait);
            }

            // The class's traits are reconciled with exactly the traits built from this product's
            // rows.
            context.JalnotecPimRefreshEntityManager.SyncCollection(productStyleClass.StyleTraits, traits, true);
        }

        /// <summary>
        /// Creates or finds the values under each trait named in the rows and groups them by trait.
        /// Each trait's values are then reconciled with its group.
        /// </summary>
        private static void ProcessStyleTraitValueDataTable(Product product, ProductStyleClassesAndTraitsContext context)
        {
            if (!context.Data.TryGetTableFromDataSet("StyleTraitValue", true, out var dataTable))
            {
                return;
            }

            var productRows = JalnotecPimRefreshService.DataRowsForProduct(dataTable, product);

            var values = new Dictionary<StyleTrait, List<StyleTraitValue>>();


            foreach (var row in productRows)
            {
                // The class is resolved with the same ErpNumber key that
                // ProcessStyleTraitDataTable used, so it is the same entity.
                var productStyleClass = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleClass>(product.ErpNumber);

                var trait = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleTrait>(productStyleClass.Id, row.ParseColumnValue("DisplayName", string.Empty));

                var value = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleTraitValue>(trait.Id, row.ParseColumnValue("Value", string.Empty));

                value.SortOrder = row.ParseColumnValue("SortOrder", 0);
                value.IsDefault = row.ParseColumnValue("IsDefault", false);

                // Rows for the same trait go into one list. Traits with no rows here keep their
                // current values.
                if (values.ContainsKey(trait))
                {
                    values[trait].Add(value);
                }
                else
                {
                    values.Add(trait, new List<StyleTraitValue> { value });
                }
            }

            foreach (var value in values)
            {
                context.JalnotecPimRefreshEntityManager.SyncCollection(value.Key.StyleTraitValues, value.Value, true);
            }
        }


        /// <summary>
        /// Links a style child product to values of its parent's traits. Classes and traits are
        /// resolved through the parent's ErpNumber, because the parent owns the style class.
        /// </summary>
        private static void ProcessProductStyleTraitValueDataTable(Product product, ProductStyleClassesAndTraitsContext context)
        {
            // Products without a StyleParent are skipped, so a parent product keeps its
            // StyleTraitValues unchanged on this path.
            if (product.StyleParent == null || !context.Data.TryGetTableFromDataSet("ProductStyleTraitValue", true, out var dataTable))
            {
                return;
            }

            var productRows = JalnotecPimRefreshService.DataRowsForProduct(dataTable, product);

            var values = new List<StyleTraitValue>();

            foreach (var row in productRows)
            {
                var productStyleClass = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleClass>(product.StyleParent.ErpNumber);

                var trait = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleTrait>(productStyleClass.Id, row.ParseColumnValue("DisplayName", string.Empty));

                var value = context.JalnotecPimRefreshEntityManager.GetOrCreateEntity<StyleTraitValue>(trait.Id, row.ParseColumnValue("Value", string.Empty));

                values.Add(value);
            }

            // The product's trait values are reconciled with the values built from its rows.
            context.JalnotecPimRefreshEntityManager.SyncCollection(product.StyleTraitValues, values, false);
        }


    }
}
