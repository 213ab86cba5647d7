/*
 * Keeps PIM ids and commerce ids linked in SQL Server, using the pimIdToCommerceId mapping table,
 * the pimProductLookup table of PIM product ids and names, and the pimActions log of data actions.
 * Most single-purpose members open their own connection from the stored connection string, and
 * every write goes through ExecuteSqlCommand, which opens a fresh connection for each command.
 * SyncIdsForMappingType opens one connection and passes it through the private helpers for the
 * whole reconciliation. It first deletes mappings whose commerce row no longer exists, then reads
 * the current mappings, then finds unmapped commerce rows and matches them to PIM items by natural
 * key and, where one exists, parent id. New matches are saved and merged into the returned IdMap,
 * which is also stored on the context. Products take a separate path: the lookup table is
 * converted in batches by matching product names against Product.ErpNumber.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Core.Interfaces.Providers;

using Jalnotec.Data.Entities;

using Microsoft.Data.SqlClient;

using ProductLookup = Jalnotec.Pim.Connector.B2BCommerce.Services.ProductLookup;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    /// <summary>
    /// Registered with a singleton lifetime and holds only the connection string, so one instance
    /// serves all callers and every query runs on a connection it opens itself.
    /// </summary>
    internal class DataAccess : IDataAccess, ISingletonLifetime
    {
		/// <summary>
		/// Mapping table name, spliced into the interpolated SQL below; each row holds pimId,
		/// commerceId, complexId and mappingType.
		/// </summary>
		internal const string PimIdToCommerceIdTable = "pimIdToCommerceId";

		internal const string PimActionsTable = "pimActions";

        /// <summary>
        /// For each mapping type that SyncIdsForMappingType supports, this holds the SELECT prefix,
        /// the commerce table, a reader matching the selected columns, and the parent type used to
        /// translate parent ids. The three-column queries (AttributeTypeValue, ProductLine) are
        /// paired with the reader that reads a parent key. The two-column ones use NotSet as their
        /// parent. Product and Category are absent here: Product is handled before the lookup, and
        /// Category makes the sync throw.
        /// </summary>
        private static readonly Dictionary<IdMappingType, (string QueryStart, string TableName, DataReader SqlReader,
            IdMappingType ParentMappingType)> existingIdMappingQueries =
            new()
            {
                {
                    IdMappingType.AttributeTypeValue,
                    new ValueTuple<string, string, DataReader, IdMappingType>("SELECT Id, Value, AttributeTypeId FROM",
                                                  UnitOfWorkHelper.GetTableNameForEntity<AttributeValue>(),
                                                  ReadIdWithNaturalKeyAndParentKey, IdMappingType.AttributeType)
                },
                {
                    IdMappingType.AttributeType,
                    new ValueTuple<string, string, DataReader, IdMappingType>("SELECT Id, Name FROM",
                                                          UnitOfWorkHelper.GetTableNameForEntity<AttributeType>(),
                                                          ReadIdWithNaturalKey, IdMappingType.NotSet)
                },
                {
                    IdMappingType.Brand,
                    new ValueTuple<string, string, DataReader, IdMappingType>("SELECT Id, Name FROM",
                                                        UnitOfWorkHelper.GetTableNameForEntity<Brand>(),
                                                        ReadIdWithNaturalKey,
                                                        IdMappingType.NotSet)
                },
                {
                    IdMappingType.Vendor,
                    new ValueTuple<string, string, DataReader, IdMappingType>("SELECT Id, VendorNumber FROM",
                                                        UnitOfWorkHelper.GetTableNameForEntity<Vendor>(),
                                                        ReadIdWithNaturalKey,
                                                        IdMappingType.NotSet)
                },
                {
                    IdMappingType.ProductLine,
                    new ValueTuple<string, string, DataReader, IdMappingType>("SELECT Id, Name, BrandId FROM",
                                                             UnitOfWorkHelper.GetTableNameForEntity<ProductLine>(),
                                                             ReadIdWithNaturalKeyAndParentKey,
                                                             IdMappingType.Brand)
                }
            };

        /// <summary>
        /// Read once in the constructor; every connection this class opens is built from it.
        /// </summary>
        private readonly string connectionString;

        public DataAccess(IConnectionStringProvider connectionStringProvider)
        {
            connectionString = connectionStringProvider.ConnectionString;
        }

        /// <summary>
        /// count(*) comes back from ExecuteScalar as a boxed int, so the pattern test yields true
        /// only when at least one pimActions row has this action name.
        /// </summary>
        bool IDataAccess.CheckForDataAction(DataActions action)
        {
            using var connection = new SqlConnection(connectionString);
			connection.Open();
			using var cmd = new SqlCommand();
			cmd.Connection = connection;
			cmd.Parameters.AddWithValue("actionName", action.ToString());
			cmd.CommandText = "SELECT count(*) FROM pimActions WHERE actionName = @actionName";
			return cmd.ExecuteScalar() is int result && result > 0;
        }

        /// <summary>
        /// Returns the number of pimActions rows deleted for the context, which is zero when none
        /// match.
        /// </summary>
        int IDataAccess.DeleteDataActionsForContext(string context)
        {
            using var cmd = new SqlCommand("DELETE FROM pimActions WHERE context = @context");
			cmd.Parameters.AddWithValue("context", context);
			return ExecuteSqlCommand(cmd);
        }

        /// <summary>
        /// Maps ErpNumber to product Id, skipping any product whose Id is in excludeIds. Keys
        /// compare without regard to case, so two products whose numbers differ only by case
        /// collapse to one entry and the last row read wins.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, Guid>> GetExistingProductsByProductNumber(TableValueParameterFilter<string> productNumbers, TableValueParameterFilter<Guid> excludeIds, CancellationToken cancellationToken)
        {
            Dictionary<string, Guid> results = new Dictionary<string, Guid>(productNumbers.Count,
                                                                            StringComparer.OrdinalIgnoreCase);
			await using var connection = new SqlConnection(connectionString);
			await connection.OpenAsync(cancellationToken);
			await using var query = BuildSqlCommandForQueryAndParameters(
				"SELECT Id, ErpNumber FROM Product where ErpNumber in (select id from @idList) and Id not in (select id from @excludeList)",
				new[] { productNumbers.AsSqlParameter("idList"), excludeIds.AsSqlParameter("excludeList") });
			query.Connection = connection;
			await using SqlDataReader reader = await query.ExecuteReaderAsync(cancellationToken);
			if (!reader.HasRows)
			{
				return results;
			}
			while (await reader.ReadAsync(cancellationToken))
			{
				results[reader.GetString(1)] = reader.GetGuid(0);
			}
			return results;
        }

        /// <summary>
        /// Returns commerceId keyed by (complexId, pimId). Orphaned mappings of this type are
        /// deleted first, so mappings whose commerce row is gone are not returned. A null batch
        /// filter reads every mapping of the type.
        /// </summary>
        public async Task<IReadOnlyDictionary<(Guid ComplexId, Guid PimId), Guid>> GetExistingSyncedItems(IdMappingType mappingType, TableValueParameterFilter<Guid>? pimIdsInBatch, CancellationToken cancellationToken)
        {
            Dictionary<(Guid ComplexId, Guid PimId), Guid> existingIdMappings = new Dictionary<(Guid, Guid), Guid>(pimIdsInBatch?.Count ?? 0);
			await using var connection = new SqlConnection(connectionString);
			await connection.OpenAsync(cancellationToken);
			// clean up any orphaned mappings.
			await CleanInvalidMappings(mappingType, connection, ConvertMappingTypeToCommerceTable(mappingType), cancellationToken);

			await using var query = CreateExistingSyncItemQuery(mappingType, pimIdsInBatch);

			query.Connection = connection;
			await using SqlDataReader dbReader = await query.ExecuteReaderAsync(cancellationToken);
			if (!dbReader.HasRows) { return existingIdMappings; }

			while (await dbReader.ReadAsync(cancellationToken))
			{
				// Columns come back as pimId (0), commerceId (1), complexId (2), following the
				// select in CreateExistingSyncItemQuery.
				existingIdMappings[(dbReader.GetGuid(2), dbReader.GetGuid(0))] = dbReader.GetGuid(1);
			}
			return existingIdMappings;
        }

        /// <summary>
        /// Loads the whole pimProductLookup table into memory as a single DataTable inside the
        /// returned DataSet.
        /// </summary>
        public DataSet GetProductLookupDictionary()
        {
            using var command = new SqlCommand("SELECT * FROM pimProductLookup");
			using var connection = new SqlConnection(connectionString);
			command.Connection = connection;

			DataSet lookupData = new DataSet();
			connection.Open();
			using var adapter = new SqlDataAdapter(command);
			adapter.Fill(lookupData);
			return lookupData;
        }

        /// <summary>
        /// The table name comes from the entity's [Table] attribute. When the type has none, or no
        /// ids are passed, an empty result is returned without querying. Otherwise the result is
        /// the subset of the given ids that exist in that table.
        /// </summary>
        public async Task<IReadOnlyCollection<Guid>> GetValidIdsForType<TEntity>(TableValueParameterFilter<Guid> possibleIds, CancellationToken cancellationToken)
            where TEntity : EntityBase
        {
            string? tableName = typeof(TEntity).GetCustomAttribute<TableAttribute>()?.Name;
            if (possibleIds.Count == 0
                || string.IsNullOrEmpty(tableName))
            {
                return Array.Empty<Guid>();
            }

			await using var sqlConnection = new SqlConnection(connectionString);
			await sqlConnection.OpenAsync(cancellationToken);
			await using var sqlCommand = BuildSqlCommandForQueryAndParameters(
				"SELECT id from " + tableName + " where id in (select id from @idList)",
				new[] { possibleIds.AsSqlParameter("idList") });
			sqlCommand.Connection = sqlConnection;
			await using SqlDataReader dbReader = await sqlCommand.ExecuteReaderAsync(cancellationToken);
			if (!dbReader.HasRows) { return Array.Empty<Guid>(); }
			var realIds = new HashSet<Guid>();
			while (await dbReader.ReadAsync(cancellationToken))
			{
				realIds.Add(dbReader.GetGuid(0));
			}
			return realIds;
        }

        /// <summary>
        /// A null context is stored as an empty string, so DeleteDataActionsForContext with an
        /// empty string also removes such rows.
        /// </summary>
        void IDataAccess.SaveDataAction(DataAction action)
        {
            using SqlCommand cmd = BuildSqlCommandForQueryAndParameters(
				"INSERT INTO pimActions (ActionName, Context) VALUES (@actionName, @context);",
				new[]
				{
 					new SqlParameter("@actionName", action.ActionName), new SqlParameter("@context", action.Context ?? string.Empty)
				});
			ExecuteSqlCommand(cmd);
        }

        /// <summary>
        /// The INSERT has no column list, so the table-valued parameter's columns (pimId,
        /// commerceId, complexId, mappingType) must line up with the table's column order. An empty
        /// collection writes nothing.
        /// </summary>
        public void SaveIdMappings(IdMappingCollection idMappings)
        {
            if (idMappings.Count == 0)
			{
				return;
			}
			
			using var cmd = BuildSqlCommandForQueryAndParameters("INSERT INTO pimIdToCommerceId select pimId, commerceId, complexId, mappingType FROM @mappings", new[] { idMappings.AsSqlParameter("mappings") });
			ExecuteSqlCommand(cmd);
        }

        /// <summary>
        /// Each chunk runs as its own command on its own connection, so if a later chunk fails, the
        /// earlier chunks stay written.
        /// </summary>
        public void SaveProductLookup(ICollection<ProductLookup> pimProductIdToProductNumbers)
        {
            if (pimProductIdToProductNumbers.Count == 0)
			{
				return;
			}
			// Each lookup takes two parameters, so a thousand lookups a command stay under the
			// server's limit of 2100 parameters.
			foreach (ProductLookup[] batch in pimProductIdToProductNumbers.Chunk(1000))
			{
				using var cmd = BuildSQLCommand(batch);
				ExecuteSqlCommand(cmd);
			}
        }

        /// <summary>
        /// Links commerce rows of one type to PIM items that are not yet mapped. The PIM dictionary
        /// is keyed by (parent id or Guid.Empty, natural key). For example, an unmapped Brand row
        /// C1 named "Acme" yields the key (Guid.Empty, "Acme"); if the dictionary maps that key to
        /// P1, the mapping P1→C1 is saved and returned along with the existing ones.
        /// </summary>
        public async Task<IdMap> SyncIdsForMappingType(IdMappingType idMapping, RefreshDataFromPim.DataContext context,
            IReadOnlyDictionary<(Guid PimId, string NaturalKey), Guid>? pimItemsByNaturalKeyWithMaybeParentId)
		{
			var cancellationToken = context.CancellationToken;
			await using var connection = new SqlConnection(connectionString);
			await connection.OpenAsync(cancellationToken);
			// Products skip the natural-key matching: the lookup table is converted in batches of
			// 50,000 names, and the resulting product mappings are read back and returned. This
			// path does not call context.SetIdMap.
			if (idMapping == IdMappingType.Product)
			{
				await ConvertPimProductLookupTable(50_000, connection, cancellationToken);
				return new IdMap(await GetMappedItemsForIdMappingType(connection, idMapping, cancellationToken), idMapping);
			}

			// Mapping types without an entry in existingIdMappingQueries, such as Category, are
			// rejected here, after the connection has been closed.
			if (!existingIdMappingQueries.TryGetValue(idMapping, out (string queryStart, string tableName, DataReader SqlReader, IdMappingType ParentMappingType) existingIdQuery))
			{
				await connection.CloseAsync();
				throw new InvalidOperationException($"{idMapping} is not supported for this sync mapping!");
			}
			var (_, tableName, sqlReader, parentMappingType) = existingIdQuery;
			// clean up any orphaned mappings.
			await CleanInvalidMappings(idMapping, connection, tableName, cancellationToken);

			// With no PIM items supplied, no key can match, so the call only cleans orphaned
			// mappings and returns the existing ones.
			if (pimItemsByNaturalKeyWithMaybeParentId == null)
			{
				pimItemsByNaturalKeyWithMaybeParentId =
					new Dictionary<(Guid PimId, string NaturalKey), Guid>(IdWithStringComplexKeyComparer.Default);
			}
			// get existing mappings for this mappingType
			var existingSyncedItems = await GetMappedItemsForIdMappingType(connection, idMapping, cancellationToken);
			// The commerce ids that already have a mapping; the next query leaves those rows out.
			var excludeList = new TableValueParameterFilter<Guid>(existingSyncedItems.Values);
			// see if we have synced that item already and there isnt a mapping
			string missingItemsQuery = existingIdQuery.queryStart + " " + tableName +
				" WHERE Id NOT IN (SELECT Id from @idList)";
			// Keys are (parent commerce id or Guid.Empty, natural key), built by the reader
			// delegate chosen for this type.
			var itemsWithoutMappings = await GetItemsToMap(connection, missingItemsQuery, sqlReader, excludeList, cancellationToken);
			if (itemsWithoutMappings.Count == 0)
			{
				var alreadyMappedIds = new IdMap(existingSyncedItems, idMapping);
				context.SetIdMap(alreadyMappedIds);
				return alreadyMappedIds;
			}
			var newMappedIds = new IdMappingCollection { CollectionMappingType = idMapping };
			IdMap? parentIdMappings;
			// Types without a parent get a map of Guid.Empty to Guid.Empty, so the Guid.Empty
			// parent produced by ReadIdWithNaturalKey resolves to Guid.Empty and keys stay
			// (Guid.Empty, naturalKey).
			if (parentMappingType == IdMappingType.NotSet)
			{
				parentIdMappings = new IdMap(new Dictionary<Guid, Guid> { { Guid.Empty, Guid.Empty } },
											 IdMappingType.NotSet);
			}
			else
			{
				parentIdMappings = new IdMap(await GetMappedItemsForIdMappingType(connection, parentMappingType, cancellationToken), parentMappingType);
			}
			
			foreach (var (parentIdWithNaturalKey, commerceId) in itemsWithoutMappings)
			{
				var (parentId, naturalKey) = parentIdWithNaturalKey;

				// When the parent type's map resolves the parent id read from the commerce row,
				// the resolved id replaces it; otherwise the id read from the row is used in the
				// key as it is.
				if (parentIdMappings.TryGetValue(parentId, out var newParentPimId, out _))
				{
					parentId = newParentPimId;
				}

				var newKey = (parentId, naturalKey);
				// Only commerce rows whose key exists in the PIM dictionary get a mapping; the
				// rest stay unmapped until a later sync supplies a matching key.
				if (pimItemsByNaturalKeyWithMaybeParentId.TryGetValue(newKey, out var pimIdToSetMappingFor))
				{
					newMappedIds.Add(new IdMapping
					{
						CommerceId = commerceId, PimId = pimIdToSetMappingFor,
					});
				}
			}

			if (newMappedIds.Count == 0)
			{
				IdMap resultNothingAdded = new IdMap(existingSyncedItems, idMapping);
				context.SetIdMap(resultNothingAdded);
				return resultNothingAdded;
			}
			// The new mappings are written first, then merged into the map already in memory, so
			// the result includes them without reading the table again.
			SaveIdMappings(newMappedIds);
			foreach (IdMapping newMapping in newMappedIds)
			{
				existingSyncedItems[newMapping.PimId] = newMapping.CommerceId;
			}
			IdMap result = new IdMap(existingSyncedItems, idMapping);
			context.SetIdMap(result);
			return result;
		}

        internal static SqlCommand BuildSQLCommand(ICollection<ProductLookup> pimProductIdToProductNumbers)
        {
            var rawQuery = new StringBuilder();
			var parameters = new List<SqlParameter>();
			for (int i = 0; i < pimProductIdToProductNumbers.Count; i++)
			{
				// ElementAt indexes into the collection so that index i numbers the parameters;
				// each statement refers to its own pair.
				ProductLookup productLookup = pimProductIdToProductNumbers.ElementAt(i);
				if (productLookup.IsNewMapping)
				{
					rawQuery.AppendFormat(CultureInfo.InvariantCulture, "INSERT INTO pimProductLookup (pimProductId, ProductName) VALUES (@id{0},@name{0}); ", i);
				}
				else
				{
					rawQuery.AppendFormat(CultureInfo.InvariantCulture, "Update pimProductLookup Set ProductName = @name{0} WHERE pimProductId = @id{0}; ", i);
				}
				parameters.Add(new SqlParameter("@id" + i, productLookup.PimProductId));
				parameters.Add(new SqlParameter("@name" + i, productLookup.ProductName));
			}
			return BuildSqlCommandForQueryAndParameters(rawQuery.ToString(), parameters);
        }

        /// <summary>
        /// The command it returns has no connection; every caller assigns one before executing it.
        /// </summary>
        private static SqlCommand BuildSqlCommandForQueryAndParameters(string parameterizedSql,
            IReadOnlyCollection<SqlParameter> parameters)
        {
            var sqlCommand = new SqlCommand(parameterizedSql);
			foreach (SqlParameter parameter in parameters)
			{
				sqlCommand.Parameters.Add(parameter);
			}
			return sqlCommand;
        }

        /// <summary>
        /// Deletes the mappings of this type whose commerceId no longer exists in the given
        /// commerce table, and returns the number of rows removed. The table name is spliced into
        /// the SQL, not passed as a parameter.
        /// </summary>
        private static async Task<int> CleanInvalidMappings(IdMappingType idMapping, SqlConnection connection, string tableName, CancellationToken cancellationToken)
		{
			await using var cmd = BuildSqlCommandForQueryAndParameters($"DELETE FROM {PimIdToCommerceIdTable} WHERE mappingType = @mappingType AND commerceId " +
											$"NOT IN (SELECT Id from {tableName})",
											new[] { new SqlParameter("mappingType", idMapping.ToString()) });
			cmd.Connection = connection;
			return await cmd.ExecuteNonQueryAsync(cancellationToken);
		}

        /// <summary>
        /// NotSet is rejected. A null batch selects every mapping of the type; otherwise only the
        /// rows whose pimId is in the batch are selected.
        /// </summary>
        private static SqlCommand CreateExistingSyncItemQuery(IdMappingType mappingType, TableValueParameterFilter<Guid>? pimIdsInBatch)
        {
            if (mappingType == IdMappingType.NotSet)
			{
				throw new InvalidOperationException("NotSet cannot be used when storing mappings!");
			}
			if (pimIdsInBatch == null)
			{
				return BuildSqlCommandForQueryAndParameters(
					$"select pimId, commerceId, complexId from {PimIdToCommerceIdTable} where mappingType = @mappingType",
					new[] { new SqlParameter("mappingType", mappingType.ToString()) });
			}
			return BuildSqlCommandForQueryAndParameters(
				$"select pimId, commerceId, complexId from {PimIdToCommerceIdTable} where mappingType = @mappingType and pimId in (select id from @idlist)",
				new[] { new SqlParameter("mappingType", mappingType.ToString()), pimIdsInBatch.AsSqlParameter("idList") });
        }

        private static async Task<Dictionary<(Guid parentId, string naturalKey), Guid>> GetItemsToMap(SqlConnection connection, string missingItemsQuery,
            DataReader reader, TableValueParameterFilter<Guid> mappedCommerceIds, CancellationToken cancellationToken)
        {
            Dictionary<(Guid parentId, string naturalKey), Guid> entitiesByNaturalKey = new Dictionary<(Guid parentId, string naturalKey), Guid>(IdWithStringComplexKeyComparer.Default);
			await using var existingIdsQueryCommand = BuildSqlCommandForQueryAndParameters(missingItemsQuery,
				new[] { mappedCommerceIds.AsSqlParameter("idList") });
			existingIdsQueryCommand.Connection = connection;
			await using SqlDataReader dbReader = await existingIdsQueryCommand.ExecuteReaderAsync(cancellationToken);
			if (!dbReader.HasRows)
			{
				return entitiesByNaturalKey;
			}

			while (await dbReader.ReadAsync(cancellationToken))
			{
				(Guid id, string originalValue, Guid parentRemoteId) = reader(dbReader);
				entitiesByNaturalKey[(parentRemoteId, originalValue)] = id;
			}
			return entitiesByNaturalKey;
        }

        /// <summary>
        /// Returns pimId→commerceId for every mapping of the type. When there are none, the result
        /// holds one Guid.Empty→Guid.Empty pair rather than being empty, so filters built from its
        /// keys or values still contain one id.
        /// </summary>
        private static async Task<TableValueParameterFilter<Guid, Guid>> GetMappedItemsForIdMappingType(
            SqlConnection connection, IdMappingType mappingType, CancellationToken cancellationToken)
        {
            var alreadyConvertedPimIds = new TableValueParameterFilter<Guid, Guid>();
			await using var alreadyConvertedIdsSql =
				new SqlCommand(
					$"select pimId, commerceId from {PimIdToCommerceIdTable} where mappingType = @mappingType", connection);
			alreadyConvertedIdsSql.Parameters.AddWithValue("mappingType", mappingType.ToString());
			await using SqlDataReader dbReader = await alreadyConvertedIdsSql.ExecuteReaderAsync(cancellationToken);
			if (!dbReader.HasRows)
			{
				alreadyConvertedPimIds.Add(Guid.Empty, Guid.Empty);
				return alreadyConvertedPimIds;
			}

			while (await dbReader.ReadAsync(cancellationToken))
			{
				alreadyConvertedPimIds.Add(dbReader.GetGuid(0), dbReader.GetGuid(1));
			}
			return alreadyConvertedPimIds;
        }

        /// <summary>
        /// Returns the lookup rows whose pimProductId is not yet mapped, keyed by product name
        /// without regard to case; when names repeat, the later row read wins.
        /// </summary>
        private static async Task<Dictionary<string, Guid>> GetPimProductIdsToConvert(SqlConnection connection,
            TableValueParameterFilter<Guid> alreadyConvertedPimIds, CancellationToken cancellationToken)
        {
            var pimProductIdsByProductNumberToConvert = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
			await using var pimProductIdsToConvertSql = new SqlCommand(
				"select pimProductId, productName from pimProductLookup where pimProductId not in (select id from @idlist)",
				connection);
			pimProductIdsToConvertSql.Parameters.Add(alreadyConvertedPimIds.AsSqlParameter("idList"));
			await using SqlDataReader dbReader = await pimProductIdsToConvertSql.ExecuteReaderAsync(cancellationToken);
			if (!dbReader.HasRows)
			{
				return pimProductIdsByProductNumberToConvert;
			}

			while (await dbReader.ReadAsync(cancellationToken))
			{
				pimProductIdsByProductNumberToConvert[dbReader.GetString(1)] = dbReader.GetGuid(0);
			}
			return pimProductIdsByProductNumberToConvert;
        }

        /// <summary>
        /// Reader for two-column queries (Id, natural key); returns Guid.Empty as the parent so
        /// keys match PIM entries that have no parent.
        /// </summary>
        private static (Guid id, string naturalKey, Guid parentRemoteId) ReadIdWithNaturalKey(DbDataReader reader)
		{
			var remoteId = reader.GetGuid(0);
			var originalValue = reader.GetString(1);
			return (remoteId, originalValue, Guid.Empty);
		}

        /// <summary>
        /// Reader for three-column queries, where the third column is the parent row's commerce Id.
        /// </summary>
        private static (Guid id, string naturalKey, Guid parentRemoteId) ReadIdWithNaturalKeyAndParentKey(
            DbDataReader reader)
        {
            var remoteId = reader.GetGuid(0);
            var originalValue = reader.GetString(1);
            var parentRemoteId = reader.GetGuid(2);
            return (remoteId, originalValue, parentRemoteId);
        }

        /// <summary>
        /// Pairs unmapped lookup names with commerce products by ErpNumber, one batch of names per
        /// query. Batch n takes the names from n*batchSize up to (n+1)*batchSize - 1, so with a
        /// size of 50,000 the second batch covers names 50,000 to 99,999. The dictionary is not
        /// changed while the loop runs, so its key order stays the same across the Skip/Take calls.
        /// </summary>
        private async Task ConvertPimProductLookupTable(int batchSize, SqlConnection connection,
            CancellationToken cancellationToken)
        {
            TableValueParameterFilter<Guid, Guid> alreadyConvertedPimIds = await GetMappedItemsForIdMappingType(connection, IdMappingType.Product, cancellationToken);

			// get all the products 
			Dictionary<string, Guid> pimProductIdsByProductNumberToConvert =
				await GetPimProductIdsToConvert(connection, new TableValueParameterFilter<Guid>(alreadyConvertedPimIds.Keys), cancellationToken);
			// there are no pim product ids to convert just return.
			if (pimProductIdsByProductNumberToConvert.Count == 0) { return; }

			int batchCount = CommonExtensions.GetBatchCountForBatchSize(pimProductIdsByProductNumberToConvert.Count, batchSize);
			var mappedIds = new IdMappingCollection { CollectionMappingType = IdMappingType.Product };
			for (var batch = 0; batch < batchCount; batch++)
			{
				// The same collection is reused for every batch, so it is cleared before each one;
				// SaveIdMappings writes nothing for a batch that stays empty.
				mappedIds.Clear();
				var productNumbersInBatch = new TableValueParameterFilter<string>(pimProductIdsByProductNumberToConvert.Keys.Skip(batch * batchSize).Take(batchSize));
				await using var query = BuildSqlCommandForQueryAndParameters(
					"SELECT Id, ErpNumber FROM Product where ErpNumber in (select id from @idList)",
					new[] {productNumbersInBatch.AsSqlParameter("idList")});
				query.Connection = connection;
				await using SqlDataReader reader = await query.ExecuteReaderAsync(cancellationToken);
				if (!reader.HasRows)
				{
					continue;
				}
				while (await reader.ReadAsync(cancellationToken))
				{
					Guid commerceId = reader.GetGuid(0);
					string productNumber = reader.GetString(1);
					// Rows are recorded only when the ErpNumber matches a lookup name, the
					// commerce id is not Guid.Empty, and the commerce id differs from the PIM id.
					if (pimProductIdsByProductNumberToConvert.TryGetValue(productNumber, out Guid pimId)
						&& commerceId != Guid.Empty
						&& commerceId != pimId)
					{
						mappedIds.Add(new IdMapping
						{
							CommerceId = commerceId,
							PimId = pimId,
						});
					}
				}
				SaveIdMappings(mappedIds);
			}
        }

        /// <summary>
        /// Opens a fresh connection for each command, separate from any connection a caller is
        /// holding, and returns the number of rows affected.
        /// </summary>
        private int ExecuteSqlCommand(SqlCommand cmd)
        {
            using var connection = new SqlConnection(connectionString);
			connection.Open();
			cmd.Connection = connection;
			return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Gives the commerce table checked by orphan cleanup; types not listed here, such as
        /// NotSet, throw NotSupportedException.
        /// </summary>
        private static string ConvertMappingTypeToCommerceTable(IdMappingType mappingType)
        {
            switch (mappingType)
			{
				case IdMappingType.Category: return UnitOfWorkHelper.GetTableNameForEntity<Category>();
				case IdMappingType.Product: return UnitOfWorkHelper.GetTableNameForEntity<Product>();
				case IdMappingType.AttributeType: return UnitOfWorkHelper.GetTableNameForEntity<AttributeType>();
				case IdMappingType.AttributeTypeValue: return UnitOfWorkHelper.GetTableNameForEntity<AttributeValue>();
				case IdMappingType.Brand: return UnitOfWorkHelper.GetTableNameForEntity<Brand>();
				case IdMappingType.ProductLine: return UnitOfWorkHelper.GetTableNameForEntity<ProductLine>();
				case IdMappingType.Vendor: return UnitOfWorkHelper.GetTableNameForEntity<Vendor>();
			}
			throw new NotSupportedException($"{mappingType} does not have a commerce table mapped!");
        }

        /// <summary>
        /// Turns the current reader row into (id, natural key, parent id); the two static readers
        /// above are the implementations used in existingIdMappingQueries.
        /// </summary>
        private delegate (Guid id, string originalValue, Guid parentRemoteId) DataReader(DbDataReader reader);
    }
}
