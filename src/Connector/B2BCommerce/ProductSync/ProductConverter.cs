/*
 * Turns a DataSet of PIM export tables into ProductSyncRecord objects that carry commerce entities
 * for a product sync. ConvertDataset first builds Category objects from the Category and
 * CategoryAttribute tables. It then creates one record per Product row and passes it through a
 * fixed chain of Map methods; most of them filter a named table down to that product's rows and
 * fill part of the record. Ids come from the sync context's Existing dictionaries, matched by ERP
 * number, name or foreign keys, with a new Guid or Guid.Empty where nothing matches. The context
 * and PIM helper are kept in fields set at the start of ConvertDataset, which therefore has to run
 * before the other instance methods, and some steps rewrite or delete rows of the input tables in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Jalnotec.Admin;
using Jalnotec.Common.Providers;
using static Jalnotec.Core.Interfaces.Plugins.DeviceTypeProvider;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using Jalnotec.Core.ApplicationDictionary;
    using Jalnotec.Integration.WebService.PlugIns.Postprocessor.FieldMap;
    using System.Web;

    /// <summary>
    /// Holds per-conversion state in the SyncContext and helper fields, which every ConvertDataset
    /// call overwrites, so an instance carries the context of its latest call only.
    /// </summary>
    public class ProductConverter : IDatasetConverter<ProductSyncRecord>
    {
        /// <summary>
        /// Image type given to a row whose AssetType equals "image", ignoring case; every other
        /// AssetType, including an empty one, gets ImageType360.
        /// </summary>
        public const string ImageTypeStatic = "Static";
        /// <summary>
        /// Also used as a substring test on AssetType: a row whose AssetType contains "360" has its
        /// UrlMedium column replaced by UrlOriginal before images are built.
        /// </summary>
        public const string ImageType360 = "360";


        /// <summary>
        /// Set by ConvertDataset through a cast to ProductSyncContext; a context of any other type
        /// makes that cast throw InvalidCastException. Most Map methods resolve ids through its
        /// Existing dictionaries.
        /// </summary>
        private ProductSyncContext SyncContext;

        /// <summary>
        /// Created anew on each ConvertDataset call from the context's job logger.
        /// </summary>
        private JalnotecPimHelper JalnotecPimHelper;

        /// <summary>
        /// Literal text treated like a blank value, compared ignoring case: a Parent column of
        /// "NULL" means no style parent, a specification Value of "null" marks it inactive, and an
        /// entity-typed property value of "Null" yields null.
        /// </summary>
        private const string NullValue = "null";

        /// <summary>
        /// Matches the exact type only; a subclass of ProductSyncRecord returns false.
        /// </summary>
        public bool CanConvert(Type recordType)
        {
            return recordType == typeof(ProductSyncRecord);
        }

        /// <summary>
        /// Returns one record per row of the Product table, or an empty result when the Category
        /// table is absent. Categories built from the Category tables travel on the first record
        /// only, while each record holds its own product, related entities and change lists.
        /// </summary>
        public IReadOnlyCollection<ProductSyncRecord> ConvertDataset(DataSet dataSet, ISyncContext syncContext)
        {
            // The cast comes first because every later step, including the lazy GetCategories
            // below, reads the typed context.
            this.SyncContext = (ProductSyncContext)syncContext;
            this.JalnotecPimHelper = new JalnotecPimHelper(syncContext.JobLogger);

            var productSyncRecords = new List<ProductSyncRecord>();

            // The Category table is required: without it nothing is converted, even when the
            // Product table has rows.
            var categoryDataTable = dataSet.Tables["Category"];
            if (categoryDataTable == null)
            {
                return Array.Empty<ProductSyncRecord>();
            }

            List<Category> categories = new();

            // GetCategories runs lazily, so its website-count check and its throw happen during
            // this loop. It yields one category per category row and website, and each one then
            // takes its scalar columns and attribute types from the rows the helper matches to it.
            foreach (Category category in GetCategories(categoryDataTable))
            {
                ProcessCategoryDataTable(category, categoryDataTable);

                this.ProcessCategoryAttributeDataTable(category, dataSet.Tables["CategoryAttribute"]);

                categories.Add(category);

            }

            // This definition decides which ProductProperty rows are mapped onto the product; rows
            // naming a property it lacks are skipped in MapProductPropertyTable.
            var productEntityDefinition =
                this.SyncContext.EntityDefinitionProvider.GetByNameForRoles(
                    "Product",
                    new List<string> { "ISC_Admin" });

            // A missing Product table gives no rows, so the result is empty and the categories
            // built above are dropped with it.
            var productRows = dataSet.Tables["Product"]?.AsEnumerable() ?? Enumerable.Empty<DataRow>();
            var productPropertyDataTable = dataSet.Tables["ProductProperty"];

            foreach (var row in productRows)
            {
                // This Id belongs to the sync record and is separate from Product.Id, which
                // MapProduct resolves from existing data.
                var productSyncRecord = new ProductSyncRecord { Id = Guid.NewGuid() };

                // MapProduct has to come first: it creates record.Product, whose ERP number and Id
                // every later step uses to pick its rows and set parent ids.
                // MapProductPropertyTable then runs before the style steps, so a ShortDescription
                // it sets is the one MapStyleTraitDataTable copies into the style class.
                this.MapProduct(row, productSyncRecord);
                this.MapProductPropertyTable(productSyncRecord, productPropertyDataTable, productEntityDefinition);
                this.MapProductAttributeDataTable(productSyncRecord, dataSet);
                this.MapProductSpecificationDataTable(productSyncRecord, dataSet);
                // The same record is passed twice; the second argument is where stub related
                // products are queued.
                this.MapProductRelatedProductDataTable(productSyncRecord, dataSet, productSyncRecord);
                this.MapProductImageDataTable(productSyncRecord, dataSet);
                this.MapProductDocumentDataTable(productSyncRecord, dataSet);
                this.MapStyleTraitDataTable(dataSet, productSyncRecord);
                this.MapStyleTraitValueDataTable(dataSet, productSyncRecord);
                this.MapProductStyleTraitValueDataTable(productSyncRecord, dataSet);
                this.MapCategoryProductDataTable(productSyncRecord, dataSet);
                // Unlike the steps above, translations are read from whole tables without
                // filtering by product, so each record receives the same full translation set.
                MapProductTranslations(dataSet, productSyncRecord);


                productSyncRecords.Add(productSyncRecord);
            }

            if (productSyncRecords.Count > 0)
            {
                // Only the first record carries the category list; any later record keeps whatever
                // Categories value it was created with.
                productSyncRecords.First().Categories = categories;
            }

            return productSyncRecords;
        }

        /// <summary>
        /// Builds the attribute types a category exposes. For each CategoryAttribute row matched to
        /// the category, the attribute name comes from GetAttributeName, so it is the Name or
        /// DisplayName column depending on the group-attributes setting. A known name reuses the
        /// existing attribute type id; an unknown one gets a new id and its name. The
        /// category-to-attribute link is then matched on the pair of category id and attribute type
        /// id, reusing its id or taking a new one.
        /// </summary>
        private void ProcessCategoryAttributeDataTable(Category category, DataTable dataTable)
        {
            if (dataTable == null)
            {
                return;
            }

            foreach (var row in JalnotecPimHelper.DataRowsForCategory(dataTable, category))
            {
                var categoryAttributeType = new CategoryAttributeType();

                var attributeType = new AttributeType();

                var attributeName = GetAttributeName(JalnotecPimHelper.ParseColumnValue<string>(row, "Name", string.Empty),
                        JalnotecPimHelper.ParseColumnValue<string>(row, "DisplayName", string.Empty));

                // FirstOrDefault on a dictionary yields a default pair whose Key is Guid.Empty
                // when nothing matches, which is what the check below tests.
                var attributeTypeKeyValuePair = SyncContext.ExistingAttributeTypes.FirstOrDefault(o =>
                    o.Value.Equals(attributeName,
                        StringComparison.OrdinalIgnoreCase));

                if (attributeTypeKeyValuePair.Key == Guid.Empty)
                {
                    attributeType.Id = Guid.NewGuid();

                    // Only a new attribute type gets its Name; a matched one carries just its id.
                    attributeType.Name = attributeName;
                }
                else
                {
                    attributeType.Id = attributeTypeKeyValuePair.Key;
                }

                var categoryAttributeTypeKeyValuePair = this.SyncContext.ExistingCategoryAttributeTypes.FirstOrDefault(o =>
                    o.Value.CategoryId == category.Id &&
                    o.Value.AttributeTypeId == attributeType.Id);


                if (categoryAttributeTypeKeyValuePair.Key == Guid.Empty)
                {
                    categoryAttributeType.Id = Guid.NewGuid();
                }
                else
                {
                    categoryAttributeType.Id = categoryAttributeTypeKeyValuePair.Key;
                }

                categoryAttributeType.CategoryId = category.Id;

                categoryAttributeType.AttributeTypeId = attributeType.Id;

                categoryAttributeType.AttributeType = attributeType;

                // Appending rebuilds the list on each row, so CategoryAttributeTypes must already
                // be non-null when the category arrives here.
                category.CategoryAttributeTypes = category.CategoryAttributeTypes.Append(categoryAttributeType).ToList();
            }
        }

        /// <summary>
        /// Copies scalar columns from the category's rows onto it. If several rows match, each
        /// overwrites the previous, so the final row wins. The image paths, alt text and ActivateOn
        /// are passed their current values as fallbacks, while SortOrder falls back to 0,
        /// UrlSegment to an empty string and DeactivateOn to null.
        /// </summary>
        private static void ProcessCategoryDataTable(Category category, DataTable categoryDataTable)
        {

            if (categoryDataTable == null)
            {
                return;
            }

            foreach (var row in JalnotecPimHelper.DataRowsForCategory(categoryDataTable, category))
            {
                category.PimCategoryId = JalnotecPimHelper.ParseColumnValue<Guid?>(row, "CategoryTreeId", null);

                category.SortOrder = JalnotecPimHelper.ParseColumnValue(row, "DisplaySequence", 0);

                category.UrlSegment = JalnotecPimHelper.ParseColumnValue(row, "UrlSegment", string.Empty);

                category.SmallImagePath = JalnotecPimHelper.ParseColumnValue(row, "ImageUrlSmall", category.SmallImagePath);
                category.LargeImagePath = JalnotecPimHelper.ParseColumnValue(row, "ImageUrlLarge", category.LargeImagePath);

                category.ImageAltText = JalnotecPimHelper.ParseColumnValue(row, "ImageAltText", category.ImageAltText);
                category.ActivateOn = JalnotecPimHelper.ParseColumnValue(row, "ActivateOn", category.ActivateOn);
                category.DeactivateOn = JalnotecPimHelper.ParseColumnValue<DateTimeOffset?>(row, "DeactivateOn", null);

                // Records the admin user profile id when an admin context with a profile exists;
                // otherwise the text "PIM".
                category.ModifiedBy = AdminContext.Current?.UserProfile?.Id.ToString() ?? "PIM";

                // DateTime.Now is local server time.
                category.ModifiedOn = DateTime.Now;
            }
        }

        /// <summary>
        /// Links the product to commerce categories. Each CategoryProduct row for the product gives
        /// a CategoryTreeId, and every existing category with that PIM category id is added as a
        /// stub holding the category Id and a single product stub. For example, a PIM category
        /// present on two websites yields two stubs. A tree id with no commerce category is logged
        /// as a warning and skipped.
        /// </summary>
        private void MapCategoryProductDataTable(ProductSyncRecord record, DataSet dataSet)
        {
            var dataTable = dataSet?.Tables["CategoryProduct"];
            if (dataTable == null)
            {
                return;
            }

            var categories = new List<Category>();

            foreach (var row in JalnotecPimHelper.DataRowsForProduct(dataTable, record.Product))
            {
                var pimCategoryId = JalnotecPimHelper.ParseColumnValue(row, "CategoryTreeId", Guid.Empty);

                var categoryTree = SyncContext.ExistingCategories.Where(o => o.Value.PimCategoryId == pimCategoryId).ToList();
                if (!categoryTree.Any())
                {
                    SyncContext.JobLogger?.Warning($"Unable to find any Categories within Commerce for PIMCategoryId: {pimCategoryId}");
                    continue;
                }

                foreach (var category in categoryTree)
                {
                    categories.Add(new Category
                    {
                        Id = category.Key,
                        Products = new List<Product>
                                   {
                                       new Product
                                       {
                                            Id = record.Product.Id
                                       }
                                   }
                    });
                }
            }

            // The list replaces Product.Categories whenever the table exists, so with no matching
            // rows the product ends with an empty list.
            record.Product.Categories = categories;
        }

        /// <summary>
        /// Fills a variant's own trait values. It runs only when MapProduct gave the product a
        /// style parent, and it also attaches the parent's style class to that parent object.
        /// </summary>
        private void MapProductStyleTraitValueDataTable(ProductSyncRecord record, DataSet dataSet)
        {
            var dataTable = dataSet?.Tables["ProductStyleTraitValue"];
            if (dataTable == null || !record.Product.StyleParentId.HasValue)
            {
                return;
            }

            var styleTraitValues = new List<StyleTraitValue>();

            foreach (var row in JalnotecPimHelper.DataRowsForProduct(dataTable, record.Product))
            {
                var styleClass = new StyleClass { Name = record.Product.StyleParent.ErpNumber };

                // The style class is named after the parent's ERP number and looked up by it.
                var styleClassId = SyncContext.ExistingStyleClasses.FirstOrDefault(o =>
                    o.Value.Equals(record.Product.StyleParent.ErpNumber, StringComparison.OrdinalIgnoreCase)).Key;

                // Guid.Empty here means no existing style class carries the parent's ERP number.
                styleClass.Id = styleClassId;

                record.Product.StyleParent.StyleClassId = styleClassId;
                record.Product.StyleParent.StyleClass = styleClass;

                // The trait is matched on its style class id and DisplayName, ignoring case; with
                // no match its Id stays Guid.Empty.
                var styleTrait = new StyleTrait
                {
                    StyleClassId = styleClass.Id,
                    Name = JalnotecPimHelper.ParseColumnValue<string>(row, "DisplayName", string.Empty),
                };

                var styleTraitId = SyncContext.ExistingStyleTraits.FirstOrDefault(o =>
                    o.Value.StyleClassId == styleTrait.StyleClassId &&
                    o.Value.Name.Equals(styleTrait.Name, StringComparison.OrdinalIgnoreCase)).Key;

                styleTrait.Id = styleTraitId;

                // The value gets no Id of its own; only the trait id and the Value column are set.
                var styleTraitValue = new StyleTraitValue
                {
                    StyleTraitId = styleTrait.Id,
                    Value = JalnotecPimHelper.ParseColumnValue<string>(row, "Value", string.Empty)
                };

                styleTraitValues.Add(styleTraitValue);
            }

            // Replaces any earlier list; with the table present but no rows for the product, it
            // ends with an empty list.
            record.Product.StyleTraitValues = styleTraitValues;
        }

        /// <summary>
        /// Builds trait values for a product that acts as a style parent, its style class being
        /// named after its own ERP number. Each row is resolved to a trait by DisplayName and a
        /// value by Value text, with Guid.Empty ids where nothing exists. The values are grouped by
        /// trait, and after each row the groups are compared with each trait's StyleTraitValues:
        /// values missing there are added and queued in AddStyleTraitValues, and values not in the
        /// group are removed and their ids queued in StyleTraitValuesToDelete.
        /// </summary>
        private void MapStyleTraitValueDataTable(DataSet dataSet, ProductSyncRecord productSyncRecord)
        {

            var dataTable = dataSet?.Tables["StyleTraitValue"];
            if (dataTable == null)
            {
                return;
            }

            var styleTraitValueByStyleTraits = new Dictionary<StyleTrait, List<StyleTraitValue>>();

            foreach (var row in JalnotecPimHelper.DataRowsForProduct(dataTable, productSyncRecord.Product))
            {
                var styleClass = new StyleClass { Name = productSyncRecord.Product.ErpNumber };

                var styleClassId = SyncContext.ExistingStyleClasses.FirstOrDefault(o =>
                    o.Value.Equals(productSyncRecord.Product.ErpNumber,
                                   StringComparison.OrdinalIgnoreCase)).Key;

                styleClass.Id = styleClassId;

                // Replaced on every row with a one-item list, so the record ends with the class
                // built from the last row.
                productSyncRecord.StyleTraitValueStyleClasses = new List<StyleClass> { styleClass };
                var styleTrait = new StyleTrait()
                {
                    StyleClassId = styleClass.Id,
                    Name = JalnotecPimHelper.ParseColumnValue<string>(row, "DisplayName", string.Empty),
                };

                var styleTraitId = SyncContext.ExistingStyleTraits.FirstOrDefault(o =>
                                                 o.Value.StyleClassId == styleTrait.StyleClassId &&
                                                 o.Value.Name.Equals(styleTrait.Name,
                                                 StringComparison.OrdinalIgnoreCase)).Key;

                styleTrait.Id = styleTraitId;

                // SortOrder falls back to 0 and IsDefault to false when the columns give no value.
                var styleTraitValue = new StyleTraitValue()
                {
                    StyleTraitId = styleTrait.Id,
                    Value = JalnotecPimHelper.ParseColumnValue<string>(row, "Value", string.Empty),
                    SortOrder = JalnotecPimHelper.ParseColumnValue(row, "SortOrder", 0),
                    IsDefault = JalnotecPimHelper.ParseColumnValue(row, "IsDefault", false),
                };

                var styleTraitValueId = SyncContext.ExistingStyleTraitValues.FirstOrDefault(o =>
                                                o.Value.StyleTraitId == styleTraitValue.StyleTraitId &&
                                                o.Value.Value.Equals(styleTraitValue.Value,
                                                StringComparison.OrdinalIgnoreCase)).Key;

                styleTraitValue.Id = styleTraitValueId;

                // The dictionary relies on StyleTrait's own equality to decide whether two rows
                // share a trait.
                if (styleTraitValueByStyleTraits.ContainsKey(styleTrait))
                {
                    styleTraitValueByStyleTraits[styleTrait].Add(styleTraitValue);
                }
                else
                {
                    styleTraitValueByStyleTraits.Add(styleTrait, new List<StyleTraitValue> { styleTraitValue });
                }

                // This pass runs inside the row loop, over every group collected so far.
                foreach (KeyValuePair<StyleTrait, List<StyleTraitValue>> valuePair in styleTraitValueByStyleTraits)
                {
                    var currentCollection = valuePair.Value;
                    // The trait's StyleTraitValues collection must be non-null, since values are
                    // tested against it and added to it.
                    var styleTraitValues = valuePair.Key.StyleTraitValues;

                    foreach (var traitValue in currentCollection)
                    {
                        if (!styleTraitValues.Contains(traitValue))
                        {
                            styleTraitValues.Add(traitValue);
                            // AddStyleTraitValues and StyleTraitValuesToDelete are rebuilt by
                            // Append, so both must start non-null on the record.
                            productSyncRecord.AddStyleTraitValues = productSyncRecord.AddStyleTraitValues.Append(traitValue).ToList();
                        }
                    }

                    // ToList takes a snapshot first, because removing from styleTraitValues while
                    // enumerating it directly would throw.
                    foreach (StyleTraitValue styleTraitValueDelete in styleTraitValues.Where(o => !currentCollection.Contains(o)).ToList())
                    {
                        styleTraitValues.Remove(styleTraitValueDelete);
                        productSyncRecord.StyleTraitValuesToDelete = productSyncRecord.StyleTraitValuesToDelete.Append(styleTraitValueDelete.Id).ToList();
                    }
                }
            }
        }
        /// <summary>
        /// Builds the style class for a product that has StyleTrait rows. The class is named after
        /// the product's ERP number, described by its ShortDescription and marked active; its Id is
        /// that of the existing class with that name, or Guid.Empty. Each row becomes a trait whose
        /// name comes from DisplayName, description from Name and sort order from SortOrder,
        /// matched to an existing trait by class id and name.
        /// </summary>
        private void MapStyleTraitDataTable(DataSet dataSet, ProductSyncRecord productSyncRecord)
        {
            var dataTable = dataSet?.Tables["StyleTrait"];
            if (dataTable == null)
            {
                return;
            }

            var rows = JalnotecPimHelper.DataRowsForProduct(dataTable, productSyncRecord.Product);
            // Without rows the product is not treated as a style parent, and its StyleClassId and
            // the record's StyleClasses stay as they were.
            if (!rows.Any())
            {
                return;
            }

            var styleClass = new StyleClass { Name = productSyncRecord.Product.ErpNumber, Description = productSyncRecord.Product.ShortDescription, IsActive = true };

            var styleClassId = SyncContext.ExistingStyleClasses.FirstOrDefault(o =>
                o.Value.Equals(productSyncRecord.Product.ErpNumber,
                StringComparison.OrdinalIgnoreCase)).Key;

            styleClass.Id = styleClassId;

            // The product's StyleClassId is Guid.Empty when no class with its ERP number exists
            // yet.
            productSyncRecord.Product.StyleClassId = styleClass.Id;

            var styleTraits = new List<StyleTrait>();
            foreach (var row in rows)
            {
                var styleTrait = new StyleTrait()
                {
                    StyleClassId = styleClass.Id,
                    Name = JalnotecPimHelper.ParseColumnValue<string>(row, "DisplayName", string.Empty),
                    Description = JalnotecPimHelper.ParseColumnValue<string>(row, "Name", string.Empty),
                    SortOrder = JalnotecPimHelper.ParseColumnValue(row, "SortOrder", 0),
                };

                var styleTraitId = SyncContext.ExistingStyleTraits.FirstOrDefault(o =>
                                        o.Value.StyleClassId == styleTrait.StyleClassId &&
                                        o.Value.Name.Equals(styleTrait.Name,
                                        StringComparison.OrdinalIgnoreCase)).Key;

                styleTrait.Id = styleTraitId;

                styleTraits.Add(styleTrait);
            }

            styleClass.StyleTraits = styleTraits;

            // Replaces the record's StyleClasses with this single class.
            productSyncRecord.StyleClasses = new List<StyleClass> { styleClass };

        }
        /// <summary>
        /// Builds the product's documents. The whole ProductDocument table is first edited so that
        /// a non-empty DisplayName replaces Name, then documents are built from the product's rows.
        /// Each document takes the language whose code matches the Language column, falls back to
        /// the default language, and reuses the id of an existing document with the same parent and
        /// name, else gets a new Guid.
        /// </summary>
        private void MapProductDocumentDataTable(ProductSyncRecord record, DataSet dataSet)
        {
            var dataTable = dataSet?.Tables["ProductDocument"];
            if (dataTable == null)
            {
                return;
            }

            // This edit covers every row in the table, not just this product's, and repeats for
            // each product; since DisplayName is left unchanged, repeating it gives the same
            // result. For example, Name "spec-sheet" with DisplayName "Spec Sheet" becomes "Spec
            // Sheet", and that is the name matched against existing documents below.
            foreach (DataRow dataRow in dataTable.Rows)
            {
                if (!String.IsNullOrEmpty(dataRow["DisplayName"].ToString()))
                {
                    dataRow["Name"] = dataRow["DisplayName"].ToString();
                }
            }
            // AcceptChanges commits the edits so the rows carry no pending changes.
            dataTable.AcceptChanges();

            var rows = JalnotecPimHelper.DataRowsForProduct(dataTable, record.Product);
            var documents = new List<Document>();
            foreach (var productDocumentDataRow in rows)
            {
                var document = new Document
                {
                    ParentId = record.Product.Id,
                    Name = JalnotecPimHelper.ParseColumnValue(productDocumentDataRow, "Name", string.Empty),
                    Description = JalnotecPimHelper.ParseColumnValue(productDocumentDataRow, "Description", string.Empty),
                    FilePath = JalnotecPimHelper.ParseColumnValue(productDocumentDataRow, "ExternalFileUrl", string.Empty),
                };

                var languageId = SyncContext.ExistingLanguages.FirstOrDefault(o =>
                    o.Value.LanguageCode.Equals(JalnotecPimHelper.ParseColumnValue(productDocumentDataRow, "Language", string.Empty),
                                                StringComparison.OrdinalIgnoreCase)).Key;

                if (languageId == Guid.Empty)
                {
                    // If there is no default language either, the key stays Guid.Empty.
                    languageId = SyncContext.ExistingLanguages.FirstOrDefault(o => o.Value.IsDefault).Key;
                }

                document.LanguageId = languageId;

                document.DocumentType = JalnotecPimHelper.ParseColumnValue(productDocumentDataRow, "Type", string.Empty);

                document.ParentTable = "Product";

                var docKeyValuePair = SyncContext.ExistingDocuments.FirstOrDefault(o =>
                                                 o.Value.ParentId == document.ParentId &&
                                                 o.Value.Name.Equals(document.Name,
                                                 StringComparison.OrdinalIgnoreCase));

                if (docKeyValuePair.Key == Guid.Empty)
                {
                    document.Id = Guid.NewGuid();
                }
                else
                {
                    document.Id = docKeyValuePair.Key;
                }

                documents.Add(document);

                // Assigned inside the loop, so with no matching rows Product.Documents keeps its
                // previous value.
                record.Product.Documents = documents;
            }
        }

        /// <summary>
        /// Gathers translations for product properties, content, image alt text and specifications.
        /// All three translation tables must exist; if any is missing, the record's translation
        /// lists are left untouched. Rows are read from whole tables, and each list skips an entry
        /// that equals one already collected, by the translation type's own equality.
        /// </summary>
        private static void MapProductTranslations(DataSet dataSet, ProductSyncRecord record)
        {
            var productPropertyTranslationTable = dataSet.Tables["ProductPropertyTranslation"];
            var productImageTranslationTable = dataSet.Tables["ProductImageTranslation"];
            var productSpecificationTranslationTable = dataSet.Tables["ProductSpecificationTranslation"];

            if (productPropertyTranslationTable == null
                || productImageTranslationTable == null
                || productSpecificationTranslationTable == null)
            {
                return;
            }


            var productPropertyTranslations = Array.Empty<ProductPropertyTranslation>();
            var productContentTranslations = Array.Empty<ProductContentTranslation>();
            var productImageTranslations = Array.Empty<ProductImagePropertyTranslation>();
            var productSpecificationPropertyTranslations = Array.Empty<ProductSpecificationPropertyTranslation>();
            var productSpecificationContentTranslations = Array.Empty<ProductSpecificationContentTranslation>();

            foreach (DataRow row in productPropertyTranslationTable.Rows)
            {
                var propertyName = JalnotecPimHelper.ParseColumnValue(row, "Name", string.Empty);

                // A ProductTitle row is stored under the name shortDescription while other names
                // pass through, so "ProductTitle" becomes "shortDescription" and "Weight" stays
                // "Weight".
                var propertyTranslation = new ProductPropertyTranslation
                {
                    ProductNumber = JalnotecPimHelper.ParseColumnValue(row, "ProductNumber", string.Empty),
                    Language = JalnotecPimHelper.ParseColumnValue(row, "Language", string.Empty),
                    Name = propertyName == "ProductTitle" ? "shortDescription" : propertyName,
                    Value = JalnotecPimHelper.ParseColumnValue(row, "Value", string.Empty)
                };

                if (!productPropertyTranslations.Contains(propertyTranslation))
                {
                    productPropertyTranslations = productPropertyTranslations.Append(propertyTranslation).ToArray();
                }

                // A ProductContent row is kept twice: once above as a property translation named
                // ProductContent and once here as a content translation. This check reads the raw
                // Name column, not the renamed value.
                if (row.Field<string>("Name").EqualsIgnoreCase("ProductContent"))
                {
                    var productContentTranslation = new ProductContentTranslation
                    {
                        ProductNumber = JalnotecPimHelper.ParseColumnValue(row, "ProductNumber", string.Empty),
                        Language = JalnotecPimHelper.ParseColumnValue(row, "Language", string.Empty),
                        Value = JalnotecPimHelper.ParseColumnValue(row, "Value", string.Empty)
                    };
                    if (!productContentTranslations.Contains(productContentTranslation))
                    {
                        productContentTranslations = productContentTranslations.Append(productContentTranslation).ToArray();
                    }
                }
            }

            foreach (DataRow row in productImageTranslationTable.Rows)
            {
                // Every image translation is for alt text: the row's Name column names the image,
                // and Value holds the translated text.
                var imageTranslation = new ProductImagePropertyTranslation
                {
                    ProductNumber = JalnotecPimHelper.ParseColumnValue(row, "ProductNumber", string.Empty),
                    Language = JalnotecPimHelper.ParseColumnValue(row, "Language", string.Empty),
                    Name = "altText",
                    ImageName = JalnotecPimHelper.ParseColumnValue(row, "Name", string.Empty),
                    Value = JalnotecPimHelper.ParseColumnValue(row, "Value", string.Empty),
                };

                if (!productImageTranslations.Contains(imageTranslation))
                {
                    productImageTranslations = productImageTranslations.Append(imageTranslation).ToArray();
                }
            }

            foreach (DataRow row in productSpecificationTranslationTable.Rows)
            {
                // Each specification row yields a property translation for the specification's
                // Name field and a content translation, both with TranslatedName as value.
                var propertyTranslation = new ProductSpecificationPropertyTranslation
                {
                    ProductNumber = JalnotecPimHelper.ParseColumnValue(row, "ProductNumber", string.Empty),
                    Language = JalnotecPimHelper.ParseColumnValue(row, "Language", string.Empty),
                    Name = "Name",
                    SpecificationName = JalnotecPimHelper.ParseColumnValue(row, "Name", string.Empty),
                    Value = JalnotecPimHelper.ParseColumnValue(row, "TranslatedName", string.Empty)
                };

                if (!productSpecificationPropertyTranslations.Contains(propertyTranslation))
                {
                    productSpecificationPropertyTranslations = productSpecificationPropertyTranslations.Append(propertyTranslation).ToArray();
                }

                var contentTranslation = new ProductSpecificationContentTranslation
                {
                    ProductNumber = JalnotecPimHelper.ParseColumnValue(row, "ProductNumber", string.Empty),
                    Language = JalnotecPimHelper.ParseColumnValue(row, "Language", string.Empty),
                    SpecificationName = JalnotecPimHelper.ParseColumnValue(row, "Name", string.Empty),
                    Value = JalnotecPimHelper.ParseColumnValue(row, "TranslatedName", string.Empty)
                };

                if (!productSpecificationContentTranslations.Contains(contentTranslation))
                {
                    productSpecificationContentTranslations = productSpecificationContentTranslations.Append(contentTranslation).ToArray();
                }
            }

            // Fresh lists replace any translations already on the record before the collected
            // items are copied in.
            record.ProductPropertyTranslations = new List<ProductPropertyTranslation>();
            record.ProductContentTranslations = new List<ProductContentTranslation>();
            record.ProductImagePropertyTranslations = new List<ProductImagePropertyTranslation>();
            record.ProductSpecificationPropertyTranslations = new List<ProductSpecificationPropertyTranslation>();
            record.ProductSpecificationContentTranslations = new List<ProductSpecificationContentTranslation>();

            productPropertyTranslations.ToList().ForEach(o => record.ProductPropertyTranslations.Add(o));
            productContentTranslations.ToList().ForEach(o => record.ProductContentTranslations.Add(o));
            productImageTranslations.ToList().ForEach(o => record.ProductImagePropertyTranslations.Add(o));
            productSpecificationPropertyTranslations.ToList().ForEach(o => record.ProductSpecificationPropertyTranslations.Add(o));
            productSpecificationContentTranslations.ToList().ForEach(o => record.ProductSpecificationContentTranslations.Add(o));
        }


        /// <summary>
        /// Builds the product's images. First, across the whole ProductImage table, a row whose
        /// AssetType contains "360" gets UrlOriginal copied into UrlMedium, and the edit is
        /// committed. Then each of the product's rows becomes a ProductImage with SortOrder
        /// defaulting to 99, and its Id is that of an existing image of the same product with the
        /// same sort order, or Guid.Empty.
        /// </summary>
        private void MapProductImageDataTable(ProductSyncRecord record, DataSet dataSet)
        {
            var productImageDataTable = dataSet.Tables["ProductImage"];

            if (productImageDataTable == null)
            {
                return;
            }

            foreach (DataRow dataRow in productImageDataTable.Rows)
            {
                if (dataRow["AssetType"].ToString().Contains(ImageType360))
                {
                    dataRow["UrlMedium"] = dataRow["UrlOriginal"].ToString();
                }
            }

            // This is the same table object as productImageDataTable.
            dataSet.Tables["ProductImage"].AcceptChanges();

            var productImageRows = JalnotecPimHelper.DataRowsForProduct(productImageDataTable, record.Product);
            var productImages = new List<ProductImage>();
            foreach (var productImageRow in productImageRows)
            {
                // AssetType "IMAGE" gives ImageTypeStatic, while "image360" or "video" gives
                // ImageType360, since only an exact case-insensitive "image" counts as static.
                var productImage = new ProductImage
                {
                    ProductId = record.Product.Id,
                    SortOrder = JalnotecPimHelper.ParseColumnValue(productImageRow, "SortOrder", 99),
                    Name = JalnotecPimHelper.ParseColumnValue(productImageRow, "Name", string.Empty),
                    SmallImagePath = JalnotecPimHelper.ParseColumnValue(productImageRow, "UrlSmall", string.Empty),
                    MediumImagePath = JalnotecPimHelper.ParseColumnValue(productImageRow, "UrlMedium", string.Empty),
                    LargeImagePath = JalnotecPimHelper.ParseColumnValue(productImageRow, "UrlLarge", string.Empty),
                    AltText = JalnotecPimHelper.ParseColumnValue(productImageRow, "AltText", string.Empty),
                    ImageType = JalnotecPimHelper.ParseColumnValue(productImageRow, "AssetType", string.Empty).Equals("image",StringComparison.InvariantCultureIgnoreCase) ? ImageTypeStatic : ImageType360,
                    ModifiedBy = AdminContext.Current?.UserProfile?.Id.ToString() ?? "PIM",
                    ModifiedOn = DateTime.Now,
                };

                // Two images of one product with the same sort order match the same existing id.
                var productImageKeyValuePair = this.SyncContext.ExistingProductImages.FirstOrDefault(o =>
                    o.Value.ProductId == productImage.ProductId &&
                    o.Value.SortOrder == productImage.SortOrder);

                productImage.Id = productImageKeyValuePair.Key;

                productImages.Add(productImage);

                // Assigned inside the loop, so with no rows for the product ProductImages keeps
                // its previous value.
                record.Product.ProductImages = productImages;
            }
        }

        /// <summary>
        /// Links the product to related products. The related product is found by ERP number in the
        /// existing entities; an unknown number gets a stub product with a new id, its number used
        /// as name, URL segment and short description, queued on the record for creation. The
        /// relationship kind is the ProductRelationship system list value named in the row's Name
        /// column, and an existing link with the same product, related product and kind keeps its
        /// id.
        /// </summary>
        private void MapProductRelatedProductDataTable(ProductSyncRecord record, DataSet dataSet, ProductSyncRecord productSyncRecord)
        {
            var dataTable = dataSet?.Tables["ProductRelatedProduct"];
            if (dataTable == null)
            {
                return;
            }

            var productRelatedProducts = new List<ProductRelatedProduct>();
            var relatedProductsDataRows = JalnotecPimHelper.DataRowsForProduct(dataTable, record.Product);
            foreach (var relatedProductRow in relatedProductsDataRows)
            {
                var relatedProductNumber = JalnotecPimHelper.ParseColumnValue(relatedProductRow, "RelatedProductNumber", string.Empty);

                var relatedProductId = SyncContext.ExistingEntities.FirstOrDefault(o =>
                    o.Key.Equals(relatedProductNumber, StringComparison.OrdinalIgnoreCase)).Value.Id;

                if (relatedProductId == Guid.Empty)
                {
                    var relatedProduct = new Product
                    {
                        Id = Guid.NewGuid(),
                        ErpNumber = relatedProductNumber,
                        Name = relatedProductNumber,
                        UrlSegment = relatedProductNumber,
                        ShortDescription = relatedProductNumber,
                        ContentManagerId = Guid.NewGuid()
                    };

                    productSyncRecord.ProductsForRelatedProducts = productSyncRecord.ProductsForRelatedProducts.Append(relatedProduct).ToList();

                    relatedProductId = relatedProduct.Id;
                }

                // With no matching system list or list value these ids stay Guid.Empty.
                var systemListId = SyncContext.ExistingSystemLists.FirstOrDefault(o =>
                    o.Value.Equals("ProductRelationship", StringComparison.OrdinalIgnoreCase)).Key;

                var systemListValueName = JalnotecPimHelper.ParseColumnValue(relatedProductRow, "Name", string.Empty);

                var systemListValueId = SyncContext.ExistingSystemListValues.FirstOrDefault(o =>
                    o.Value.SystemListId == systemListId &&
                    o.Value.Name.Equals(systemListValueName, StringComparison.OrdinalIgnoreCase)).Key;

                var productRelatedProductId = SyncContext.ExistingProductRelatedProducts.FirstOrDefault(o =>
                    o.Value.ProductId == record.Product.Id &&
                    o.Value.RelatedProductId == relatedProductId &&
                    o.Value.SystemListValueId == systemListValueId).Key;

                var relatedProductMapping = new ProductRelatedProduct
                {
                    Id = productRelatedProductId,
                    ProductId = record.Product.Id,
                    RelatedProductId = relatedProductId,
                    SystemListValueId = systemListValueId
                };

                productRelatedProducts.Add(relatedProductMapping);
            }

            // Replaces the product's relation list whenever the table exists.
            record.Product.ProductRelatedProducts = productRelatedProducts;
        }

        /// <summary>
        /// Splits the product's specifications into inactive and active ones. A blank or "null"
        /// Value marks the specification inactive: it keeps the id of an existing specification
        /// with that product and name, or Guid.Empty, and goes to InactiveSpecifications. Any other
        /// value gives a new specification with a fresh id, sort order, description and a new
        /// content manager holding one content, appended to Product.Specifications.
        /// </summary>
        private void MapProductSpecificationDataTable(ProductSyncRecord record, DataSet dataSet)
        {
            var dataTable = dataSet?.Tables["ProductSpecification"];
            if (dataTable == null)
            {
                return;
            }

            var rows = JalnotecPimHelper.DataRowsForProduct(dataTable, record.Product);
            foreach (var row in rows)
            {

                var specification = new Specification
                {
                    Name = JalnotecPimHelper.ParseColumnValue(row, "Name", string.Empty),
                    Value = JalnotecPimHelper.ParseColumnValue(row, "Value", string.Empty),
                    ProductId = record.Product.Id,
                };

                var specificationKeyValuePair = SyncContext.ExistingSpecifications.FirstOrDefault(o =>
                                                    o.Value.ProductId == record.Product.Id &&
                                                    o.Value.Name.Equals(specification.Name, StringComparison.OrdinalIgnoreCase));

                // For example, a Value of "NULL" or "" gives an inactive entry, while "12 mm"
                // gives an active one.
                if (specification.Value.IsBlank() || specification.Value.EqualsIgnoreCase(NullValue))
                {
                    specification.IsActive = false;
                    specification.Id = specificationKeyValuePair.Key;
                    record.InactiveSpecifications = record.InactiveSpecifications.Append(specification).ToList();
                }
                else
                {
                    // The id found above is used only in the inactive branch; here a fresh id is
                    // assigned.
                    specification.Id = Guid.NewGuid();
                    specification.SortOrder = JalnotecPimHelper.ParseColumnValue(row, "SortOrder", 0);
                    specification.Description = JalnotecPimHelper.ParseColumnValue(row, "Description", string.Empty);
                    specification.ContentManagerId = Guid.NewGuid();

                    var contentManager = new ContentManager { Id = (Guid)specification.ContentManagerId };
                    var content = new Content
                    {
                        Id = Guid.NewGuid(),
                        ContentManagerId = contentManager.Id,
                    };

                    specification.ContentManager = contentManager;
                    specification.ContentManager.Contents = new List<Content> { content };

                    // Product.Specifications and InactiveSpecifications are rebuilt by Append, so
                    // both must be non-null beforehand.
                    record.Product.Specifications = record.Product.Specifications.Append(specification).ToList();
                }
            }
        }

        /// <summary>
        /// Builds attribute values for the product. Rows with an empty Value are removed from the
        /// table first. Each remaining row gives an attribute type named by GetAttributeName,
        /// labelled by DisplayName, with filter, compare, search and include flags defaulting to
        /// false; its id is the existing type with that name or a new Guid. The value text comes
        /// from the Value column.
        /// </summary>
        private void MapProductAttributeDataTable(ProductSyncRecord record, DataSet dataSet)
        {
            // Runs before the null check because the removal handles a missing table itself; it
            // also runs again for each product, over the whole table.
            RemoveEmptyProductAttributeValues(dataSet);

            var productAttributeDataTable = dataSet?.Tables["ProductAttribute"];
            if (productAttributeDataTable == null)
            {
                return;
            }

            var attributeValues = new List<AttributeValue>();

            var dataRows = JalnotecPimHelper.DataRowsForProduct(productAttributeDataTable, record.Product);
            foreach (var row in dataRows)
            {
                var attributeName = GetAttributeName(JalnotecPimHelper.ParseColumnValue(row, "Name", string.Empty),
                    JalnotecPimHelper.ParseColumnValue(row, "DisplayName", string.Empty));


                var attributeType = new AttributeType
                {
                    Name = attributeName,
                    Label = JalnotecPimHelper.ParseColumnValue(row, "DisplayName", string.Empty),
                    IsFilter = JalnotecPimHelper.ParseColumnValue(row, "IsFilter", false),
                    IsComparable = JalnotecPimHelper.ParseColumnValue(row, "IsComparable", false),
                    IsSearchable = JalnotecPimHelper.ParseColumnValue(row, "IsSearchable", false),
                    IncludeOnProduct = JalnotecPimHelper.ParseColumnValue(row, "IncludeOnProduct", false),
                };

                var attributeTypeKeyValuePair = SyncContext.ExistingAttributeTypes.FirstOrDefault(o =>
                    o.Value.Equals(attributeType.Name,
                        StringComparison.OrdinalIgnoreCase));

                if (attributeTypeKeyValuePair.Key == Guid.Empty)
                {
                    attributeType.Id = Guid.NewGuid();
                }
                else
                {
                    attributeType.Id = attributeTypeKeyValuePair.Key;
                }


                var attributeValue = new AttributeValue
                {
                    AttributeTypeId = attributeType.Id,
                    AttributeType = attributeType,
                    Value = JalnotecPimHelper.ParseColumnValue(row, "Value", string.Empty)
                };

                attributeValues.Add(attributeValue);
            }

            // Replaces the product's attribute values whenever the table exists.
            record.Product.AttributeValues = attributeValues;
        }

        /// <summary>
        /// Creates record.Product from a Product row. ProductNumber supplies both ErpNumber and
        /// Name, ProductTitle the short description. A Parent column that is blank or "null" means
        /// the product has no style parent; otherwise a parent stub is built. An existing product
        /// with the same ERP number lends its Id and content manager id; a new one gets new ids and
        /// a new ContentManager.
        /// </summary>
        private void MapProduct(DataRow row, ProductSyncRecord productSyncRecord)
        {
            var product = new Product
            {
                ErpNumber = JalnotecPimHelper.ParseColumnValue(row, "ProductNumber", string.Empty),
                Name = JalnotecPimHelper.ParseColumnValue(row, "ProductNumber", string.Empty),
                ShortDescription = JalnotecPimHelper.ParseColumnValue(row, "ProductTitle", string.Empty),
                UrlSegment = JalnotecPimHelper.ParseColumnValue(row, "UrlSegment", string.Empty),
                DeactivateOn = JalnotecPimHelper.ParseColumnValue<DateTimeOffset?>(row, "DeactivateOn", null),
                ModifiedBy = AdminContext.Current?.UserProfile?.Id.ToString()?? "PIM",
                ModifiedOn = DateTime.Now,
            };

            var styleParentErpNumber = JalnotecPimHelper.ParseColumnValue(row, "Parent", string.Empty);
            if (styleParentErpNumber.IsBlank() || styleParentErpNumber.EqualsIgnoreCase(NullValue))
            {
                product.StyleParentId = null;
            }
            else
            {
                // This parent lookup compares keys exactly, while the product lookup below ignores
                // case.
                var styleParent = SyncContext.ExistingEntities.FirstOrDefault(o => o.Key == styleParentErpNumber);

                // The parent stub uses its ERP number as name, URL segment and short description,
                // so it can be created if it does not exist yet. It carries the parent's id, or a
                // new one.
                product.StyleParent = new Product
                {
                    ErpNumber = styleParentErpNumber,
                    Name = styleParentErpNumber,
                    UrlSegment = styleParentErpNumber,
                    ShortDescription = styleParentErpNumber,
                };

                if (!string.IsNullOrEmpty(styleParent.Key))
                {
                    product.StyleParent.Id = styleParent.Value.Id;
                    product.StyleParentId = styleParent.Value.Id;
                }
                else
                {
                    product.StyleParent.Id = Guid.NewGuid();
                    product.StyleParentId = product.StyleParent.Id;
                }
            }

            // This lookup decides the product's Id. An existing product also keeps its content
            // manager id.
            var existingEntity = SyncContext.ExistingEntities.FirstOrDefault(o =>
                o.Key.Equals(product.ErpNumber, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(existingEntity.Key))
            {
                product.Id = existingEntity.Value.Id;
                product.ContentManagerId = existingEntity.Value.ContentManagerId;
            }
            else
            {
                product.Id = Guid.NewGuid();
                product.ContentManagerId = Guid.NewGuid();
                // Only the new-product branch creates a ContentManager object; an existing product
                // has just the id until MapProductPropertyTable builds one.
                product.ContentManager = new ContentManager { Id = (Guid)product.ContentManagerId };
            }

            // The record's ErpNumber mirrors the product's.
            productSyncRecord.ErpNumber = product.ErpNumber;

            productSyncRecord.Product = product;
        }

        /// <summary>
        /// Deletes every ProductAttribute row whose Value is empty. A DBNull value turns into an
        /// empty string through ToString, so null values are removed as well. Rows are collected
        /// first and removed afterwards, since removing from Rows during the foreach would throw an
        /// InvalidOperationException.
        /// </summary>
        private static void RemoveEmptyProductAttributeValues(DataSet dataSet)
        {
            var dataTable = dataSet?.Tables["ProductAttribute"];
            var recordsToDelete = new List<DataRow>();
            if (dataTable != null)
            {

                foreach (DataRow dataRow in dataTable.Rows)
                {
                    if (string.IsNullOrEmpty(dataRow["Value"].ToString()))
                    {
                        recordsToDelete.Add(dataRow);
                    }
                }

                foreach (DataRow rowDelete in recordsToDelete)
                {
                    dataTable.Rows.Remove(rowDelete);

                }

                // AcceptChanges commits the removals.
                dataTable.AcceptChanges();
            }
        }

        /// <summary>
        /// Maps ProductProperty rows onto the product. Each row's property name is matched,
        /// ignoring case, to the entity definition; unknown names are skipped. The value from
        /// GetPropertyValue then goes one of three ways: a ContentManager property becomes HTML
        /// content through MapContent, a custom property becomes a CustomProperty record with an
        /// existing id or Guid.Empty, and any other property is set on Product by name through
        /// FieldMapHelper.
        /// </summary>
        private void MapProductPropertyTable(
            ProductSyncRecord productSyncRecord,
            DataTable dataTable,
            EntityDefinitionDto productEntityDefinition)
        {
            if (dataTable == null)
            {
                return;
            }

            var rows = JalnotecPimHelper.DataRowsForProduct(dataTable, productSyncRecord.Product);
            foreach (var row in rows)
            {
                var propertyName = JalnotecPimHelper.GetPropertyName(row);
                var propertyDefinition =
                    productEntityDefinition.Properties.FirstOrDefault(o => o.Name.Equals(propertyName,
                        StringComparison.OrdinalIgnoreCase));

                if (propertyDefinition == null)
                {
                    continue;
                }

                // GetPropertyValue may set related fields on the product, such as vendor, brand or
                // product line, before returning. The full row list lets a product line find its
                // brand row.
                var value = GetPropertyValue(productSyncRecord, productEntityDefinition, propertyDefinition, row,
                    rows.ToList());

                if (propertyDefinition.PropertyType == typeof(ContentManager))
                {

                    // A new ContentManager replaces any set by MapProduct; it keeps the product's
                    // content manager id when one exists, else both get a new id.
                    productSyncRecord.Product.ContentManager = new ContentManager();

                    if (productSyncRecord.Product.ContentManagerId.HasValue)
                    {
                        productSyncRecord.Product.ContentManager.Id =
                            productSyncRecord.Product.ContentManagerId.Value;
                    }
                    else
                    {
                        productSyncRecord.Product.ContentManager.Id = Guid.NewGuid();

                        productSyncRecord.Product.ContentManagerId = productSyncRecord.Product.ContentManager.Id;
                    }

                    // A null value is passed on as an empty string, which makes MapContent queue
                    // the default-language content for deletion.
                    MapContent(productSyncRecord, value?.ToString() ?? string.Empty);
                }
                else if (propertyDefinition.IsCustomProperty)
                {
                    var customProperty = new CustomProperty
                    {
                        Name = propertyName,
                        Value = value?.ToString(),
                        ParentId = productSyncRecord.Product.Id,
                        ParentTable = "Product",
                    };

                    var customPropertyKeyValuePair = SyncContext.ExistingCustomProperties.FirstOrDefault(o =>
                                                    o.Value.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase) &&
                                                    o.Value.ParentId == productSyncRecord.Product.Id);

                    customProperty.Id = customPropertyKeyValuePair.Key;

                    // CustomProperties is rebuilt by Append, so it must be non-null on the record.
                    productSyncRecord.CustomProperties = productSyncRecord.CustomProperties.Append(customProperty).ToList();
                }
                else
                {
                    FieldMapHelper.SetPropertyValue(
                        typeof(Product),
                        productSyncRecord.Product,
                        propertyName,
                        value);
                }
            }
        }


        /// <summary>
        /// Builds the product's default-language content from HTML. It reuses the id of the
        /// existing revision-1 content for the default language and this content manager, or
        /// Guid.Empty. Empty HTML instead queues every default-language content of the content
        /// manager for deletion and adds nothing. Otherwise the content is marked published,
        /// submitted and approved at the current time by the current admin, for the desktop device
        /// and default persona, and becomes the content manager's only content.
        /// </summary>
        private void MapContent(ProductSyncRecord syncRecord, string html, Guid? languageId = default)
        {
            // With no default language the key stays at its default value, and so does the persona
            // key below.
            var defaultLanguage = SyncContext.ExistingLanguages.FirstOrDefault(o => o.Value.IsDefault);
            // Picks the first persona whose dictionary value is true.
            var defaultPersona = SyncContext.ExistingPersonas.FirstOrDefault(o => o.Value);

            var defaultContent = new Content();

            var deviceType = DeviceType.Desktop.ToString();
            // A null value is treated as empty. HTML entities are decoded before storing, so
            // "&lt;b&gt;" is saved as "<b>".
            html ??= string.Empty;

            html = HttpUtility.HtmlDecode(html);

            var defaultContentKeyValuePair = SyncContext.ExistingContents.FirstOrDefault(o =>
                o.Value.LanguageId == defaultLanguage.Key &&
                o.Value.ContentManagerId == syncRecord.Product.ContentManagerId &&
                o.Value.Revision == 1);

            // The deletion list is reset on every call, so it reflects only the latest call for
            // the record.
            syncRecord.ContentsToDelete = new List<Guid>();

            defaultContent.Id = defaultContentKeyValuePair.Key;

            if (string.IsNullOrEmpty(html))
            {
                foreach (var content in SyncContext.ExistingContents.Where(o => o.Value.LanguageId == defaultLanguage.Key && o.Value.ContentManagerId == syncRecord.Product.ContentManagerId))
                {
                    syncRecord.ContentsToDelete.Add(content.Key);
                }

                return;
            }
            
            var date = DateTimeProvider.Current.Now;
            var revision = 1;

            defaultContent.PublishToProductionOn = date;
            defaultContent.SubmittedForApprovalOn = date;
            defaultContent.ApprovedOn = date;
            defaultContent.LanguageId = defaultLanguage.Key;
            defaultContent.PersonaId = defaultPersona.Key;
            defaultContent.DeviceType = deviceType;
            defaultContent.Html = html;
            defaultContent.CreatedByAdminUserProfileId = AdminContext.Current?.UserProfile?.Id;
            defaultContent.ApprovedByAdminUserProfileId = AdminContext.Current?.UserProfile?.Id;
            defaultContent.Revision = revision;
            defaultContent.ContentManagerId = syncRecord.Product.ContentManager.Id;
            defaultContent.ContentManager = syncRecord.Product.ContentManager;
            // defaultContent.ContentManager is the product's own ContentManager, so this resets
            // the product's list, and the next line leaves the new content as its only entry.
            defaultContent.ContentManager.Contents = new List<Content>();
            syncRecord.Product.ContentManager.Contents.Add(defaultContent);

            // languageId defaults to null and the call in this file passes none, so it returns
            // here; a given id would swap in the id of that language's revision-1 content.
            if (!languageId.HasValue)
            {
                return;
            }

            var contentKeyValuePair = SyncContext.ExistingContents.FirstOrDefault(o =>
                o.Value.LanguageId == languageId &&
                o.Value.ContentManagerId == syncRecord.Product.ContentManagerId &&
                o.Value.Revision == 1);

            defaultContent.Id = contentKeyValuePair.Key;
        }

        /// <summary>
        /// Turns a property row's Value text into the value to store. For a property typed as an
        /// entity, a blank or "null" value gives null. Vendor, Brand and ProductLine values become
        /// stub entities whose ids come from existing data, and they are also set on the product
        /// with their foreign key. The ReplacementProduct property is resolved by ERP number to an
        /// existing product or a queued stub. Any other property gets the raw text.
        /// </summary>
        public object GetPropertyValue(
            ProductSyncRecord productSyncRecord,
            EntityDefinitionDto entityDefinition,
            PropertyDefinitionDto propertyDefinition,
            DataRow propertyDataRow,
            IList<DataRow> propertyDataRows)
        {
            var value = JalnotecPimHelper.ParseColumnValue(propertyDataRow, "Value", string.Empty);

            if (typeof(EntityBase).IsAssignableFrom(propertyDefinition.PropertyType))
            {
                if (value.IsBlank() || value.EqualsIgnoreCase(NullValue))
                {
                    return null;
                }
            }

            if (propertyDefinition.PropertyType == typeof(Vendor))
            {
                var vendor = new Vendor
                {
                    VendorNumber = value,
                    Name = value
                };

                var vendorKeyValuePair = SyncContext.ExistingVendors.FirstOrDefault(o =>
                    o.Value.Equals(vendor.VendorNumber,
                        StringComparison.OrdinalIgnoreCase));

                // An unknown vendor keeps Guid.Empty as its id.
                vendor.Id = vendorKeyValuePair.Key;

                productSyncRecord.Product.VendorId = vendor.Id;

                productSyncRecord.Product.Vendor = vendor;

                return vendor;
            }

            if (propertyDefinition.PropertyType == typeof(Brand))
            {
                var brand = new Brand { Name = value };

                var brandKeyValuePair = SyncContext.ExistingBrands.FirstOrDefault(o =>
                    o.Value.Equals(brand.Name,
                        StringComparison.OrdinalIgnoreCase));

                // Unlike a vendor, an unknown brand gets a new id right away.
                if (brandKeyValuePair.Key != Guid.Empty)
                {
                    brand.Id = brandKeyValuePair.Key;
                }
                else
                {
                    brand.Id = Guid.NewGuid();
                }

                productSyncRecord.Product.BrandId = brand.Id;

                productSyncRecord.Product.Brand = brand;

                return brand;
            }

            if (propertyDefinition.PropertyType == typeof(ProductLine))
            {
                // A product line needs its brand, so the brand row among the same product's rows
                // is resolved first through a recursive call, which also sets the product's brand.
                // For example, rows Brand "Alpha" and ProductLine "Pro" give a line "Pro" under
                // Alpha's brand id. If the brand value is null, no product line is set.
                var brandDataRow = propertyDataRows.FirstOrDefault(o => o.Field<string>("Name") == "Brand");
                var brandDefinitionDto = entityDefinition.Properties.FirstOrDefault(o => o.Name.Equals("Brand", StringComparison.OrdinalIgnoreCase));
                var brandValue = GetPropertyValue(productSyncRecord, entityDefinition, brandDefinitionDto, brandDataRow, propertyDataRows);

                if (brandValue == null)
                {
                    return null;
                }

                var brand = (Brand)brandValue;

                var productLine = new ProductLine { BrandId = brand.Id, Name = value, UrlSegment = value };

                var productLineKeyValuePair = SyncContext.ExistingProductLines
                    .FirstOrDefault(o => o.Value.BrandId == productLine.BrandId && o.Value.Name.Equals(productLine.Name, StringComparison.OrdinalIgnoreCase));

                // An unknown product line keeps Guid.Empty as its id.
                productLine.Id = productLineKeyValuePair.Key;

                productSyncRecord.Product.ProductLineId = productLine.Id;

                productSyncRecord.Product.ProductLine = productLine;

                return productLine;
            }

            // Matched by property name, ignoring case; it is reached only when the property type
            // is not Vendor, Brand or ProductLine.
            if (propertyDefinition.Name.Equals("ReplacementProduct", StringComparison.OrdinalIgnoreCase))
            {
                // The list is reset for each replacement row, so it holds at most one stub.
                productSyncRecord.ProductPropertyValue = new List<Product>();

                var replacementProduct = new Product
                {
                    ErpNumber = value
                };

                var replacementProductKeyValuePair = SyncContext.ExistingEntities.FirstOrDefault(o =>
                    o.Key.Equals(replacementProduct.ErpNumber,
                        StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(replacementProductKeyValuePair.Key))
                {
                    replacementProduct.Id = replacementProductKeyValuePair.Value.Id;
                }
                else
                {
                    // An unknown replacement product becomes a stub named after its ERP number and
                    // queued for creation.
                    replacementProduct.Id = Guid.NewGuid();
                    replacementProduct.Name = replacementProduct.ErpNumber;
                    replacementProduct.UrlSegment = replacementProduct.ErpNumber;
                    replacementProduct.ShortDescription = replacementProduct.ErpNumber;
                    productSyncRecord.ProductPropertyValue.Add(replacementProduct);
                }

                return replacementProduct;
            }

            return value;
        }

        /// <summary>
        /// Lazily yields categories from the Category table, ordered by CategoryName. Each row
        /// names a set of websites through parallel id and name lists; a count mismatch is logged
        /// as fatal and throws. For each website pair, the existing website matching either the id
        /// or the name, ignoring case, is passed with the category path and PIM category id to
        /// GetOrCreateCategory, so one row yields one category per website.
        /// </summary>
        private IEnumerable<Category> GetCategories(DataTable categoryDataTable)
        {
            if (categoryDataTable == null)
            {
                yield break;
            }

            var rows = categoryDataTable.AsEnumerable().OrderBy(o => o["CategoryName"]);

            foreach (var categoryDataRow in rows)
            {
                var categoryName = JalnotecPimHelper.ParseColumnValue<string>(categoryDataRow, "CategoryName", string.Empty);
                var websiteIds = JalnotecPimHelper.ParseWebsiteIds(categoryDataRow);
                var websiteNames = JalnotecPimHelper.ParseWebsiteNames(categoryDataRow);

                if (websiteIds.Length != websiteNames.Length)
                {
                    SyncContext.JobLogger?.Fatal("Unable to generate websiteKeyValue due to mismatched count of WebsiteIds and WebsiteNames");
                    throw new ArgumentOutOfRangeException("The count of WebsiteIds and WebsiteNames are not equal");
                }

                var websiteKeyValuePairs = JalnotecPimHelper.GetWebsiteKeyValuePairs(websiteIds, websiteNames);

                var pimCategoryId = JalnotecPimHelper.ParseColumnValue(categoryDataRow, "CategoryTreeId", Guid.Empty);

                foreach (var websiteMap in websiteKeyValuePairs)
                {
                    // Whichever existing website matches first is used, by id or by name.
                    Guid? websiteId = this.SyncContext.ExistingWebsites.FirstOrDefault(
                        o =>
                            o.Key == websiteMap.Key || o.Value.Equals(websiteMap.Value, StringComparison.OrdinalIgnoreCase)).Key;


                    yield return GetOrCreateCategory(websiteId, categoryName, pimCategoryId);
                }
            }
        }

        /// <summary>
        /// Resolves a colon-separated category path, such as "Tools:Hand Tools:Hammers", level by
        /// level. Each level reuses an existing category's id and content manager id when found, or
        /// gets new Guids, and its id becomes the parent id of the next level. Only the category
        /// for the last level is returned, carrying that level's name, id, content manager id and,
        /// when it was found and has a parent id, its ParentId.
        /// </summary>
        private Category GetOrCreateCategory(Guid? websiteId, string categoryName, Guid pimCategoryId)
        {
            Guid? currentParentId = null;
            Guid? contentManagerId = null;
            var currentCategory = new Category();
            // Empty segments are dropped, so "Tools::Hammers" has two levels; an empty path gives
            // none and the new, unfilled Category is returned.
            var categoryNames = categoryName.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < categoryNames.Length; i++)
            {
                var currentCategoryName = categoryNames[i];

                var parentId = currentParentId;

                var existingCategory = GetCategory(websiteId, pimCategoryId);

                // The last level is first matched by PIM category id on the website, then by name
                // under its parent. Earlier levels are matched only by name under their parent,
                // and GetCategoryWithCategoryName returns null when parentId is null, so a level
                // with no parent id can be matched only by the PIM id lookup, which applies to the
                // last level.
                if (i == categoryNames.Length - 1)
                {
                    if (existingCategory == null)
                    {
                        existingCategory = GetCategoryWithCategoryName(websiteId, parentId, currentCategoryName);
                    }

                    if (existingCategory != null && parentId != null)
                    {
                        currentCategory.ParentId = parentId;
                    }
                }
                else
                {
                    existingCategory = GetCategoryWithCategoryName(websiteId, parentId, currentCategoryName);
                }

                if (existingCategory == null)
                {
                    currentParentId = Guid.NewGuid();

                    contentManagerId = Guid.NewGuid();
                }
                else
                {
                    contentManagerId = existingCategory.Value.Value.ContentManagerId;

                    currentParentId = existingCategory.Value.Key;
                }

                currentCategory.ContentManagerId = contentManagerId;

                // currentParentId is set in both branches above, so the cast cannot fail.
                currentCategory.Id = (Guid)currentParentId;

                currentCategory.Name = currentCategoryName;
            }

            return currentCategory;
        }

        /// <summary>
        /// When JalnotecPimGroupAttributes is on, attributes are keyed by DisplayName. Two PIM
        /// attributes that share a display name then collapse into one attribute type.
        /// </summary>
        private  string GetAttributeName(string name, string displayName)
        {
            // When the setting is off, the Name column is used as it stands.
            if (!this.SyncContext.IntegrationConnectorSettings.JalnotecPimGroupAttributes)
            {
                return name;
            }

            return displayName;
        }

        /// <summary>
        /// Finds an existing category with the given PIM category id on the given website; a null
        /// website gives null. The cast to a nullable pair makes "not found" come back as null
        /// rather than a default pair.
        /// </summary>
        private KeyValuePair<Guid, CategoryKeys>? GetCategory(Guid? websiteId, Guid pimCategoryId) => websiteId is null
            ? null
            : this.SyncContext.ExistingCategories.Where(o => o.Value.PimCategoryId == pimCategoryId && o.Value.WebsiteId == websiteId)
                .Cast<KeyValuePair<Guid, CategoryKeys>?>().FirstOrDefault();

        /// <summary>
        /// Finds an existing category by parent id, website and name, ignoring case; a missing
        /// website, parent id or name gives null.
        /// </summary>
        private KeyValuePair<Guid, CategoryKeys>? GetCategoryWithCategoryName(
            Guid? websiteId,
            Guid? parentId,
            string currentCategoryName) =>
            websiteId is null || parentId is null || string.IsNullOrEmpty(currentCategoryName)
                ? null
                : this.SyncContext.ExistingCategories
                    .Where(o =>
                        o.Value.ParentId == parentId &&
                        o.Value.WebsiteId == websiteId &&
                        o.Value.Name.Equals(currentCategoryName,
                            StringComparison.OrdinalIgnoreCase))
                    .Cast<KeyValuePair<Guid, CategoryKeys>?>().FirstOrDefault();
    }
}
