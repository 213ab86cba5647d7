/*
 * Pulls products from the PIM service one page at a time and writes them into the commerce
 * database as Product entities, using one transaction per page. For each page, Handle indexes the
 * products by PIM id and by product number. It then loads the existing id mappings and the
 * products whose ERP number matches, and narrows these to a set of candidate commerce ids.
 * ProcessCoreProductData updates the products it can match and inserts the rest, recording new id
 * mappings and the product numbers to publish. Handle then optionally sends the publish request,
 * saves, stores the new mappings, commits, and clears the per-page collections, which are shared
 * across passes.
 */
using System.Diagnostics;
using System.Linq;

using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests;
using Jalnotec.Pim.Data.Protos;

using IsolationLevel = System.Data.IsolationLevel;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;


internal static class ProcessProductsHandler
{
    /// <summary>
    /// Runs the paging loop until a page is empty, the service reports fewer than a page of
    /// records, or cancellation is requested. Within a pass, mappings are resolved before entities
    /// are queried, and SaveAsync runs before the transaction commits.
    /// </summary>
    public static async Task Handle(
        DataContext context,
        IEndpointRequest baseRequest,
        HttpConnectionHandler httpConnectionHandler,
        UnitOfWorkHelper unitOfWorkHelper,
        IDataAccess pimDbDataAccess)
    {
        // Used only in the debug log; it counts passes starting at 1.
        var batchNumber = 1;
        var refreshParameters = context.RefreshJobParameters;
        var page = 0;
        var pageSize = refreshParameters.PageSize;
        var stopwatch = Stopwatch.StartNew();
        // Decides two things: whether the page number advances and whether the publish request is
        // sent after each pass.
        var isPublishJob = refreshParameters.CanPublish();
        var filter = new ProductSyncFilter {Status = refreshParameters.Status};
        // These collections are allocated once and reused by every pass; each committed pass
        // clears them before the next one starts.
        var batchPimIds = new TableValueParameterFilter<Guid>();
        var batchPimProductNumbers = new TableValueParameterFilter<string>();
        var pimBatchItemsById = new Dictionary<Guid, ProductProto>(pageSize);
        // Product numbers are matched case-insensitively here, so "AB-1" and "ab-1" share a key. A
        // later proto with the same id or number overwrites the earlier one.
        var pimBatchItemsByProductNumber = new Dictionary<string, ProductProto>(pageSize, StringComparer.OrdinalIgnoreCase);
        // Gathers the product numbers of every product updated or inserted during one pass; it is
        // cleared after each pass.
        var publishApprovedProductsRequest = new PublishApprovedProductsRequest(baseRequest);
        // Holds commerce-to-PIM id pairs found through product-number matches until the end of the
        // pass.
        var newIdsMappings = new IdMappingCollection {CollectionMappingType = IdMappingType.Product};
        var productIdToContentManagerMap = new Dictionary<Guid, Guid>(pageSize);

        filter.SetDateFilterFromString(refreshParameters.EarliestPublishedDate);

        context.Logger.Info($"Started products processing, getting {pageSize} records");
        // Runs once before the loop, so the per-batch GetExistingSyncedItems calls below read
        // mappings after this sync.
        await pimDbDataAccess.SyncIdsForMappingType(IdMappingType.Product, context);

        var unitOfWork = unitOfWorkHelper.UnitOfWork;
        var getRecords = true;

        while (getRecords)
        {
            // Cancellation is only checked at the top of a pass, so a pass already under way still
            // saves and commits before the loop stops.
            if (refreshParameters.CancellationToken.IsCancellationRequested)
            {
                break;
            }

            var loopStopwatch = Stopwatch.StartNew();

            // Opened fresh for each pass. The using declaration disposes it at the end of each
            // iteration, whether the pass commits, breaks out or throws.
            using var dbTransaction = unitOfWorkHelper.BeginTransaction(IsolationLevel.ReadUncommitted);
            // The page is captured before any increment. A non-publish job requests pages 0, 1, 2
            // and so on, while a publish job requests page 0 on every pass.
            var currentPage = page;
            if (!isPublishJob)
            {
                page++;
            }

            var batch = await LoadPimProducts(baseRequest, httpConnectionHandler, currentPage, pageSize, filter);

            // An empty batch ends the loop before anything in this pass is saved or committed; the
            // pass's transaction is rolled back as it is disposed.
            if (batch.Items.Count == 0)
            {
                break;
            }

            foreach (var proto in batch.Items)
            {
                pimBatchItemsById[proto.Id] = proto;
                pimBatchItemsByProductNumber[proto.ProductNumber] = proto;
                batchPimIds.Add(proto.Id);
                batchPimProductNumbers.Add(proto.ProductNumber);

                // Parent ids join the mapping lookup so that HandleProduct can resolve
                // StyleParentId through idMap, even when the parent is not part of this page.
                if (proto.ParentProductId.HasValue)
                {
                    batchPimIds.Add(proto.ParentProductId.Value);
                }
            }

            var productRepository = unitOfWork.GetRepository<Product>();

            var existingMappings = await pimDbDataAccess.GetExistingSyncedItems(IdMappingType.Product, batchPimIds, context.CancellationToken);
            // IdMap is read in both directions in this file: by PIM id to get a commerce id in
            // HandleProduct, and by commerce id to get a PIM id in ProcessCoreProductData.
            var idMap = new IdMap(existingMappings, IdMappingType.Product);

            // Candidate commerce ids are the mapped commerce ids plus the raw PIM ids, since
            // products inserted by this handler use the PIM id as their own id. Ids of products
            // found by ERP number are added next.
            var possibleIdsInBatch = new TableValueParameterFilter<Guid>(existingMappings.Values);
            possibleIdsInBatch.UnionWith(batchPimIds);

            var productNumbersInBatchWhichMayExist = await pimDbDataAccess.GetExistingProductsByProductNumber(batchPimProductNumbers, possibleIdsInBatch, context.CancellationToken);

            if (productNumbersInBatchWhichMayExist.Count > 0)
            {
                possibleIdsInBatch.UnionWith(productNumbersInBatchWhichMayExist.Values);
            }

            // Only candidates returned by GetValidIdsForType<Product> are passed on as the ids to
            // load, and an empty set means every batch item is inserted.
            var databaseProductIds = new TableValueParameterFilter<Guid>(await pimDbDataAccess.GetValidIdsForType<Product>(possibleIdsInBatch));
            // Mutates tracked entities and fills publishApprovedProductsRequest, newIdsMappings
            // and productIdToContentManagerMap, all of which the steps below read or clear.
            ProcessCoreProductData(pimBatchItemsById, pimBatchItemsByProductNumber, publishApprovedProductsRequest, newIdsMappings, unitOfWorkHelper, batch, productRepository, idMap, productNumbersInBatchWhichMayExist, databaseProductIds, productIdToContentManagerMap);


            // We keep looping while the Total items returned is at least our PageSize
            // and the latest batch has any records.
            getRecords = batch.Total >= pageSize && batch.Items.Count > 0;

            if (isPublishJob)
            {
                // Sent before SaveAsync and the commit, and its response is discarded. The
                // ProductNumbers it carries are cleared only after the send.
                await httpConnectionHandler.GetStringDataAs<object>(publishApprovedProductsRequest);
            }

            // Pending inserts and updates are saved inside the open transaction; Commit below
            // makes them final.
            await unitOfWork.SaveAsync(context.CancellationToken);

            publishApprovedProductsRequest.ProductNumbers.Clear();
            batchPimIds.Clear();
            batchPimProductNumbers.Clear();
            pimBatchItemsByProductNumber.Clear();
            pimBatchItemsById.Clear();
            productIdToContentManagerMap.Clear();

            // Mappings are stored only when this pass found any, and they are cleared so the next
            // pass starts with an empty collection.
            if (newIdsMappings.Count > 0)
            {
                pimDbDataAccess.SaveIdMappings(newIdsMappings);
                newIdsMappings.Clear();
            }

            dbTransaction.Commit();
            unitOfWorkHelper.Clear();

            // batchNumber++ logs the current number and then advances it, so the first pass logs
            // 1.
            context.Logger.Debug($"Completed batch {batchNumber++} in {loopStopwatch.ElapsedMilliseconds} ms{(getRecords ? $", getting {pageSize} more records." : string.Empty)}");
        }

        context.Logger.Info($"Completed products processing in {stopwatch.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Copies the scalar PIM fields onto the commerce product, then sets or clears the style
    /// parent.
    /// </summary>
    private static void HandleProduct(Product commerceProduct, ProductProto pimProduct, IdMap reverseableIdMap)
    {
        commerceProduct.ErpNumber = pimProduct.ProductNumber;
        commerceProduct.ShortDescription = pimProduct.ProductTitle;
        commerceProduct.UrlSegment = pimProduct.UrlSegment;
        commerceProduct.DeactivateOn = pimProduct.DeactivateOn;

        // A missing or Guid.Empty parent clears StyleParentId.
        if (!pimProduct.ParentProductId.HasValue || pimProduct.ParentProductId == Guid.Empty)
        {
            commerceProduct.StyleParentId = null;
            return;
        }

        // When the parent's PIM id has no mapping, StyleParentId is left unchanged, so an existing
        // product keeps its previous parent.
        if (reverseableIdMap.TryGetValue(pimProduct.ParentProductId.Value, out var commerceStyleParentId, out _))
            commerceProduct.StyleParentId = commerceStyleParentId;
    }

    /// <summary>
    /// Makes one HTTP request per page and returns the deserialized result, whose Items and Total
    /// drive the loop in Handle.
    /// </summary>
    private static async Task<ResultSetWithContextProto<ProductProto, ProductSyncContextProto>> LoadPimProducts(
        IEndpointRequest baseRequest,
        HttpConnectionHandler httpConnectionHandler,
        int page,
        int pageSize,
        ProductSyncFilter filter)
    {
        return await httpConnectionHandler.GetBytesDataAs<ResultSetWithContextProto<ProductProto, ProductSyncContextProto>>(new GetRecordsForSyncRequest<ProductProto, ProductSyncContextProto>(baseRequest) { Page = page, PageSize = pageSize, Filter = filter });
    }

    private static void ProcessAttributes(
        UnitOfWorkHelper unitOfWorkHelper,
        ResultSetWithContextProto<ProductProto, ProductSyncContextProto> batch,
        TableValueParameterFilter<Guid> ids,
        IdMap idMap)
    {
        var productAttributeValueRepository = unitOfWorkHelper.UnitOfWork.GetRepository<ProductAttributeValue>();

        _ = ids.Count == 0 ? [] : unitOfWorkHelper.GetDataWithoutRelationships<ProductAttributeValue>(productAttributeValueRepository.GetTable(), ids, "ProductId").ToArray();

        foreach (var item in batch.Items)
        {
            _ = idMap.TryGetValue(item.Id, out _, out _);
        }
    }

    private static void ProcessCategories(
        UnitOfWorkHelper unitOfWorkHelper,
        ResultSetWithContextProto<ProductProto, ProductSyncContextProto> batch,
        TableValueParameterFilter<Guid> ids,
        IdMap idMap)
    {
        var categoryProductRepository = unitOfWorkHelper.UnitOfWork.GetRepository<CategoryProduct>();

        _ = ids.Count == 0 ? [] : unitOfWorkHelper.GetDataWithoutRelationships<CategoryProduct>(categoryProductRepository.GetTable(), ids, "ProductId").ToArray();

        foreach (var item in batch.Items)
        {
            _ = idMap.TryGetValue(item.Id, out _, out _);
        }
    }

    /// <summary>
    /// Runs in two phases. First, each queried commerce product is matched to a batch proto in this
    /// order: by ERP number, then by its own id equalling a PIM id, then through idMap from
    /// commerce id to PIM id. Matched products are updated. Second, any batch item not updated is
    /// inserted. For example, a commerce product C with an unmatched ERP number, where idMap maps C
    /// to PIM id P, is updated from proto P; P goes into updatedProducts, so P is not inserted
    /// again.
    /// </summary>
    private static void ProcessCoreProductData(
        Dictionary<Guid, ProductProto> pimBatchItemsById,
        Dictionary<string, ProductProto> pimBatchItemsByProductNumber,
        PublishApprovedProductsRequest publishApprovedProductsRequest,
        IdMappingCollection newIdsMappings,
        UnitOfWorkHelper unitOfWorkHelper,
        ResultSetWithContextProto<ProductProto, ProductSyncContextProto> batch,
        IRepository<Product> productRepository,
        IdMap idMap,
        IReadOnlyDictionary<string, Guid> productNumbersInBatchWhichMayExist,
        TableValueParameterFilter<Guid> ids,
        Dictionary<Guid, Guid> productIdToContentManagerMap)
    {
        var updatedProducts = new HashSet<Guid>();
        // With no ids, no query runs and the loop is skipped, so every batch item reaches the
        // insert phase.
        var queriedProducts = ids.Count == 0 ? [] : unitOfWorkHelper.GetDataWithoutRelationships<Product>(productRepository.GetTable(), ids, "Id");
        foreach (var commerceProduct in queriedProducts)
        {
            ProductProto? pimEntity = null;
            var pimProductId = Guid.Empty;

            var isMatchedByProductNumber = productNumbersInBatchWhichMayExist.TryGetValue(commerceProduct.ErpNumber, out _);

            // A product whose ERP number is known but has no proto in this page is skipped
            // entirely, with no fallback to id matching.
            if (isMatchedByProductNumber && !pimBatchItemsByProductNumber.TryGetValue(commerceProduct.ErpNumber, out pimEntity))
            {
                continue;
            }

            if (isMatchedByProductNumber && pimEntity is not null)
            {
                // Records a commerce-to-PIM pair for every product-number match, so later runs can
                // find the product through idMap.
                newIdsMappings.Add(new IdMapping{CommerceId = commerceProduct.Id, PimId = pimEntity.Id});
            }

            // Without a product-number match, this looks for a direct match, where the store
            // product's Id is the PIM id (products created by this handler).
            pimEntity ??= pimBatchItemsById.GetValueOrDefault(commerceProduct.Id);

            if (pimEntity is null && !idMap.TryGetValue(commerceProduct.Id, out pimProductId, out _))
            {
                continue;
            }

            // Reached only through the idMap path; pimProductId is the PIM id that the commerce id
            // maps to, and the product is skipped if that PIM id is not in this page.
            if (pimEntity is null && !pimBatchItemsById.TryGetValue(pimProductId, out pimEntity))
            {
                continue;
            }

            // A null ContentManagerId is stored as Guid.Empty.
            productIdToContentManagerMap[commerceProduct.Id] = commerceProduct.ContentManagerId ?? Guid.Empty;

            HandleProduct(commerceProduct, pimEntity, idMap);
            // Keyed by PIM id rather than commerce id, because the insert loop below checks batch
            // item ids.
            updatedProducts.Add(pimEntity.Id);
            publishApprovedProductsRequest.ProductNumbers.Add(pimEntity.ProductNumber);
        }

        foreach (var item in batch.Items)
        {
            if (updatedProducts.Contains(item.Id))
            {
                continue;
            }

            var commerceProduct = unitOfWorkHelper.CreateEntity<Product>();

            // A new product takes the PIM id as its own Id, which lets later runs match it
            // directly by id.
            commerceProduct.Id = item.Id;
            productIdToContentManagerMap[item.Id] = commerceProduct.ContentManager.Id;

            productRepository.Insert(commerceProduct);

            HandleProduct(commerceProduct, item, idMap);
            // Inserted products are added to the publish request just like updated ones.
            publishApprovedProductsRequest.ProductNumbers.Add(item.ProductNumber);
        }
    }

    private static void ProcessCustomAndSpecialProperties(
        UnitOfWorkHelper unitOfWorkHelper,
        ResultSetWithContextProto<ProductProto, ProductSyncContextProto> batch,
        TableValueParameterFilter<Guid> ids,
        IdMap idMap,
        Dictionary<string, PropertyDefinitionDto> definitionProperties,
        Dictionary<Guid, Guid> productIdToContentManagerMap)
    {
        var productCustomPropertyRepository = unitOfWorkHelper.UnitOfWork.GetRepository<CustomProperty>();

        var queriedCustomProperties = ids.Count == 0 ? [] : unitOfWorkHelper.GetDataWithoutRelationships<CustomProperty>(productCustomPropertyRepository.GetTable(), ids, nameof(CustomProperty.ParentId), $"{nameof(CustomProperty.ParentTable)} = 'Product'");

        var customPropertiesToUpdate = queriedCustomProperties.ToDictionary(o => (o.ParentId, o.Name), IdWithStringComplexKeyComparer.Default);

        var touchedCustomPropertyValues = new HashSet<Guid>();

        var contentRepository = unitOfWorkHelper.UnitOfWork.GetRepository<Content>();

        _ = productIdToContentManagerMap.Count == 0 ? [] : unitOfWorkHelper.GetDataWithoutRelationships<Content>(contentRepository.GetTable(), new TableValueParameterFilter<Guid>(productIdToContentManagerMap.Select(o => o.Value)), "ContentManagerId").ToArray();

        foreach (var proto in batch.Items)
        {
            var targetCommerceId = proto.Id;
            if (idMap.TryGetValue(proto.Id, out var mappedCommerceId, out _))
            {
                targetCommerceId = mappedCommerceId;
            }

            foreach (var (key, mappedProperty) in proto.PropertyBag)
            {
                if (!definitionProperties.TryGetValue(key, out var propertyDefinition))
                {
                    continue;
                }

                var value = string.Empty;
                if (mappedProperty is PropertyValueString stringValue)
                {
                    value = stringValue.Value;
                }

                if (!propertyDefinition.IsCustomProperty)
                {
                    continue;
                }

                value = mappedProperty?.GetValueAsString() ?? string.Empty;

                var keyValue = (targetCommerceId, key);

                if (!customPropertiesToUpdate.TryGetValue(keyValue, out var customPropertyEntity))
                {
                    productCustomPropertyRepository.Insert(new CustomProperty {Name = key, Value = value, ParentId = targetCommerceId, ParentTable = "Product"});
                }
                else
                {
                    customPropertyEntity.Value = value;
                    touchedCustomPropertyValues.Add(customPropertyEntity.Id);
                }
            }
        }

        var idsNotInTouchedCustomPropertyValues = new TableValueParameterFilter<Guid>(customPropertiesToUpdate.Select(o => o.Value.Id).Except(touchedCustomPropertyValues));

        unitOfWorkHelper.DeleteEntities<CustomProperty>(idsNotInTouchedCustomPropertyValues, nameof(CustomProperty.Id), DeleteOperation.WhereMatches);
    }

    private static void ProcessDocuments(
        UnitOfWorkHelper unitOfWorkHelper,
        ResultSetWithContextProto<ProductProto, ProductSyncContextProto> batch,
        TableValueParameterFilter<Guid> ids,
        IdMap idMap)
    {
        var documentRepository = unitOfWorkHelper.UnitOfWork.GetRepository<Document>();
        _ = ids.Count == 0 ? [] : unitOfWorkHelper.GetDataWithoutRelationships<Document>(documentRepository.GetTable(), ids, "ParentId").ToArray();

        foreach (var item in batch.Items)
        {
            _ = idMap.TryGetValue(item.Id, out _, out _);
        }
    }

    private static void ProcessImages(
        UnitOfWorkHelper unitOfWorkHelper,
        ResultSetWithContextProto<ProductProto, ProductSyncContextProto> batch,
        TableValueParameterFilter<Guid> ids,
        IdMap idMap)
    {
        var productImageRepository = unitOfWorkHelper.UnitOfWork.GetRepository<ProductImage>();

        _ = ids.Count == 0 ? [] : unitOfWorkHelper.GetDataWithoutRelationships<ProductImage>(productImageRepository.GetTable(), ids, "ProductId").ToArray();

        foreach (var item in batch.Items)
        {
            _ = idMap.TryGetValue(item.Id, out _, out _);
        }
    }

    private static void ProcessRelatedProducts(
        UnitOfWorkHelper unitOfWorkHelper,
        ResultSetWithContextProto<ProductProto, ProductSyncContextProto> batch,
        TableValueParameterFilter<Guid> ids,
        IdMap idMap)
    {
        var relatedProductRepository = unitOfWorkHelper.UnitOfWork.GetRepository<ProductRelatedProduct>();

        _ = ids.Count == 0 ? [] : unitOfWorkHelper.GetDataWithoutRelationships<ProductRelatedProduct>(relatedProductRepository.GetTable(), ids, "ProductId").ToArray();

        foreach (var item in batch.Items)
        {
            _ = idMap.TryGetValue(item.Id, out _, out _);
        }
    }

    private static void ProcessSpecifications(
        UnitOfWorkHelper unitOfWorkHelper,
        ResultSetWithContextProto<ProductProto, ProductSyncContextProto> batch,
        TableValueParameterFilter<Guid> ids,
        IdMap idMap)
    {
        var specificationRepository = unitOfWorkHelper.UnitOfWork.GetRepository<Specification>();

        _ = ids.Count == 0 ? [] : unitOfWorkHelper.GetDataWithoutRelationships<Specification>(specificationRepository.GetTable(), ids, "ProductId").ToArray();

        foreach (var item in batch.Items)
        {
            _ = idMap.TryGetValue(item.Id, out _, out _);
        }
    }

    private static void ProcessTranslations(
        UnitOfWorkHelper unitOfWorkHelper,
        ResultSetWithContextProto<ProductProto, ProductSyncContextProto> batch,
        TableValueParameterFilter<Guid> ids,
        IdMap idMap)
    {
        var translationRepository = unitOfWorkHelper.UnitOfWork.GetRepository<TranslationProperty>();

        _ = ids.Count == 0 ? [] : unitOfWorkHelper.GetDataWithoutRelationships<TranslationProperty>(translationRepository.GetTable(), ids, "ParentId").ToArray();

        foreach (var item in batch.Items)
        {
            _ = idMap.TryGetValue(item.Id, out _, out _);
        }
    }
}
