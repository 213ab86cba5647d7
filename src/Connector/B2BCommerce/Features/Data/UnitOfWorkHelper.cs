/*
 * Wraps a unit of work with raw SQL helpers for the commerce database: set-based deletes driven by
 * table-valued id lists, lookups that load small projections into case-insensitive dictionaries,
 * and creation of new entities with PIM audit names and sequential ids. Raw commands use the data
 * provider's connection and pick up whatever DbTransaction BeginTransaction last started, so
 * callers begin a transaction first when deletes must share one. BeginTransaction reaches the
 * context through reflection on a non-public field of the data provider. Table names come only
 * from each entity's Table attribute.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data;
    using System.Data.Common;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Jalnotec.Core.Interfaces.Data;
    using Jalnotec.Data.Entities;
    using Jalnotec.Integration.WebService.Interfaces;
    using Jalnotec.Pim.Data;
    using Microsoft.Data.SqlClient;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Storage;

    internal class UnitOfWorkHelper
    {
        /// <summary>
        /// Written as both CreatedBy and ModifiedBy on every entity made by CreateEntity.
        /// </summary>
        internal const string PimUser = "PIM";

        /// <summary>
        /// GenerateGuid counts days from this date.
        /// </summary>
        private static readonly long BaseDateTicks = new DateTime(1900, 1, 1).Ticks;

        /// <summary>
        /// Shared by all instances, it caches for each entity type the first public property typed
        /// ContentManager, or null when the type has none, so the reflection runs once per type.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> contentManagerAccessors = new Dictionary<Type, PropertyInfo>();

        private readonly FieldInfo commerceContextAccessor;

        /// <summary>
        /// Filled by the first GetCommerceLanguages call and kept for the life of this instance.
        /// </summary>
        private IReadOnlyDictionary<string, (Guid Id, bool IsDefault)>? commerceLanguages;

        public UnitOfWorkHelper(IUnitOfWork unitOfWork)
        {
            this.UnitOfWork = unitOfWork;
            // Picks the first non-public instance field of the provider whose type relates to
            // DbContext or whose name is commerceContext in any casing. It is null when the unit
            // of work, its provider or a match is missing, and BeginTransaction then throws.
            this.commerceContextAccessor = unitOfWork?.DataProvider?.GetType()?
                .GetFields(BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(o =>
                    o.FieldType.IsAssignableFrom(typeof(DbContext)) ||
                    (o.FieldType.BaseType?.IsAssignableFrom(typeof(DbContext)) ?? false) ||
                    o.Name.EqualsCaseInsensitive("commerceContext"));
        }

        /// <summary>
        /// Null until BeginTransaction runs, and attached to every command from
        /// CreateSqlCommandFromUnitOfWork.
        /// </summary>
        public virtual DbTransaction? DbTransaction { get; private set; }

        public IUnitOfWork UnitOfWork { get; }

        public virtual DbTransaction? BeginTransaction(IsolationLevel isolationLevel = IsolationLevel.ReadUncommitted)
        {
            if (this.commerceContextAccessor?.GetValue(this.UnitOfWork.DataProvider) is not DbContext commerceContext)
            {
                throw new InvalidOperationException("Unable to access DbContext for db provider");
            }

            // Callers commit or roll back through DbTransaction, which leaves the context holding the
            // finished transaction; it is let go so that the next one can begin.
            commerceContext.Database.CurrentTransaction?.Dispose();
            // Storing the underlying ADO.NET transaction lets raw commands created afterwards run
            // in the same transaction as the context. The isolation level defaults to
            // ReadUncommitted.
            return this.DbTransaction = commerceContext.Database.BeginTransaction(isolationLevel).GetDbTransaction();
        }

        public virtual void Clear()
        {
            this.UnitOfWork.Clear(true);
        }

        public virtual TEntity CreateEntity<TEntity>()
            where TEntity : EntityBase, new()
        {
            // Each new entity gets a sequential id from GenerateGuid and the PIM user in both
            // audit fields, and a ContentManager is attached when the type has one.
            var entity = new TEntity
            {
                Id = GenerateGuid(),
                CreatedBy = PimUser,
                ModifiedBy = PimUser,
            };

            AddContentManagerSupport(entity);

            return entity;
        }

        public virtual IDbCommand CreateSqlCommandFromUnitOfWork(string commandText)
        {
            // The connection is used as it is and is not opened here. The command text goes in
            // verbatim, so values must be passed as parameters.
            var dbCommand = this.UnitOfWork.DataProvider.DbConnection.CreateCommand();
            // With no transaction begun this is null, and the command runs outside any
            // transaction.
            dbCommand.Transaction = this.DbTransaction;
            dbCommand.CommandText = commandText;
            return dbCommand;
        }

        public virtual int DeleteCategories(TableValueParameterFilter<Guid> categoryIds)
        {
            // Table names are resolved before the empty check, so an entity without a Table
            // attribute throws even for an empty id list.
            string categoryTableName = GetTableNameForEntity<Category>();
            string promotionResultTableName = GetTableNameForEntity<PromotionResult>();
            string ruleClauseTableName = GetTableNameForEntity<RuleClause>();
            if (categoryIds.Count == 0)
            {
                return 0;
            }

            // promotion can have a null category value
            IDbCommand unassignPromotionsCommand = this.CreateSqlCommandFromUnitOfWork($"UPDATE {promotionResultTableName} SET CategoryId = null WHERE CategoryId IN (SELECT id from @idList)");
            // Each command makes its own AsSqlParameter call, because an ADO.NET SqlParameter can
            // belong to only one command's collection at a time.
            unassignPromotionsCommand.Parameters.Add(categoryIds.AsSqlParameter("idList"));
            unassignPromotionsCommand.ExecuteNonQuery();

            // rule clauses are kept, only their simple value is set to empty
            IDbCommand updateClausesCommand = this.CreateSqlCommandFromUnitOfWork($"UPDATE {ruleClauseTableName} SET SimpleValue = '' WHERE CriteriaType = 'OrderedProductCategory' and SimpleValue IN (SELECT id from @idList)");
            updateClausesCommand.Parameters.Add(categoryIds.AsSqlParameter("idList"));
            updateClausesCommand.ExecuteNonQuery();

            // Categories are deleted only after promotion results and rule clauses no longer point
            // at them. Only this statement's row count is returned.
            IDbCommand deleteCommand = this.CreateSqlCommandFromUnitOfWork($"DELETE FROM {categoryTableName} WHERE Id IN (SELECT id from @idList)");
            deleteCommand.Parameters.Add(categoryIds.AsSqlParameter("idList"));
            var deleteCount = deleteCommand.ExecuteNonQuery();

            // Removes every category mapping whose commerce id is no longer in the category table,
            // including orphans left earlier, not just the ids deleted here.
            IDbCommand cleanupMappingsCommand = this.CreateSqlCommandFromUnitOfWork($"DELETE FROM pimIdToCommerceId WHERE mappingType = @mappingType AND commerceId NOT IN (SELECT id FROM {categoryTableName})");
            cleanupMappingsCommand.Parameters.Add(new SqlParameter("mappingType", IdMappingType.Category.ToString()));
            cleanupMappingsCommand.ExecuteNonQuery();

            return deleteCount;
        }

        public virtual int DeleteEntities<TEntity>(TableValueParameterFilter<Guid> itemIds, string columnName = "Id", DeleteOperation deleteOperation = DeleteOperation.WhereMatches)
            where TEntity : EntityBase
        {
            return this.DeleteEntities<TEntity, Guid>(itemIds, columnName, deleteOperation);
        }

        public virtual int DeleteEntities<TEntity, TColumnType>(TableValueParameterFilter<TColumnType> itemIds, string columnName = "Id", DeleteOperation deleteOperation = DeleteOperation.WhereMatches)
            where TEntity : EntityBase
        {
            // An empty list returns 0 before any SQL runs, even when deleteOperation is not
            // WhereMatches, where an empty NOT IN would otherwise match every row.
            if (itemIds.Count == 0)
            {
                return 0;
            }

            var tableName = GetTableNameForEntity<TEntity>();

            // Any operation other than WhereMatches becomes NOT IN, which deletes the rows whose
            // column value is absent from the list.
            string matchOperator = deleteOperation == DeleteOperation.WhereMatches ? "IN" : "NOT IN";
            // The column name is bracket-quoted, so ParentId becomes [ParentId]. The table name
            // from the Table attribute goes in unquoted.
            IDbCommand deleteCommand = this.CreateSqlCommandFromUnitOfWork($"DELETE FROM {tableName} WHERE {QuoteIdentifier(columnName)} {matchOperator} (select id from @idList)");
            deleteCommand.Parameters.Add(itemIds.AsSqlParameter("idList"));
            return deleteCommand.ExecuteNonQuery();
        }

        public virtual async Task<IReadOnlyDictionary<string, Guid>> GetBrandsByUrlSegment(CancellationToken cancellationToken)
        {
            // Keys compare without case, so two brands whose segments differ only by case make
            // ToDictionaryAsync throw on the duplicate key.
            return await this.UnitOfWork.GetRepository<Brand>().GetTableAsNoTracking()
                .Select(o => new { o.Id, o.UrlSegment })
                .ToDictionaryAsync(o => o.UrlSegment, o => o.Id, StringComparer.OrdinalIgnoreCase, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<IReadOnlyDictionary<Guid, Category>> GetCategories(CancellationToken cancellationToken)
        {
            // Only six columns are read. Each value is a new untracked Category holding just those
            // fields, with every other property left at its default.
            return await this.UnitOfWork.GetRepository<Category>().GetTableAsNoTracking()
                .Select(o => new
                {
                    o.Id,
                    o.Name,
                    o.ParentId,
                    o.WebsiteId,
                    o.PimCategoryId,
                    o.UrlSegment,
                })
                .ToDictionaryAsync(o => o.Id, o =>
                {
                    var category = new Category
                    {
                        Id = o.Id,
                    };

                    category.Name = o.Name;
                    category.ParentId = o.ParentId;
                    category.PimCategoryId = o.PimCategoryId;
                    category.WebsiteId = o.WebsiteId;
                    category.UrlSegment = o.UrlSegment;
                    return category;
                }, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task<IReadOnlyDictionary<string, (Guid Id, bool IsDefault)>> GetCommerceLanguages(
            CancellationToken cancellationToken)
        {
            // Once loaded, the cached map is returned without checking the token. Two concurrent
            // first calls may each run the query.
            if (this.commerceLanguages != null)
            {
                return this.commerceLanguages;
            }

            // Keyed by language code without case, with each value holding the id and the default
            // flag.
            return this.commerceLanguages = await this.UnitOfWork.GetRepository<Language>().GetTableAsNoTracking()
                .Select(o => new
                {
                    o.Id,
                    o.LanguageCode,
                    o.IsDefault,
                })
                .ToDictionaryAsync(o => o.LanguageCode, o => (o.Id, o.IsDefault), StringComparer.OrdinalIgnoreCase, cancellationToken).ConfigureAwait(false);
        }

        public virtual IEnumerable<TEntity> GetDataWithoutRelationships<TEntity>(IQueryable<TEntity> query, TableValueParameterFilter<Guid> idFilter, string columnToFilter = "Id", string additionFilter = "")
            where TEntity : EntityBase
        {
            // FromSqlRaw needs the DbSet itself, so a query that already has operators applied is
            // rejected.
            if (query is not DbSet<TEntity> dbSet)
            {
                throw new InvalidOperationException("Cannot be used with given queryable as its not a DbSet");
            }

            // With additionFilter "t1.IsActive = 1" this yields SELECT t1.* FROM table t1 WHERE
            // t1.[Id] IN (SELECT id FROM @idList) AND t1.IsActive = 1. The extra filter is
            // inserted as raw SQL and may use the alias t1.
            var rawSql = string.Format(
                CultureInfo.InvariantCulture,
                "SELECT t1.* FROM {0} t1 WHERE t1.{1} IN (SELECT id FROM @idList){2}",
                GetTableNameForEntity<TEntity>(),
                QuoteIdentifier(columnToFilter),
                additionFilter?.Length > 0 ? $" AND {additionFilter}" : string.Empty);

            // The query is returned unexecuted, so it runs when the result is enumerated and again
            // on each later enumeration. No Include is applied, so related entities are not
            // loaded.
            return dbSet.FromSqlRaw(rawSql, idFilter.AsSqlParameter("idList"));
        }

        public virtual async Task<IReadOnlyDictionary<string, Guid>> GetWebsites(CancellationToken cancellationToken)
        {
            // Website names are compared without case, so names that differ only by case throw on
            // the duplicate key.
            return await this.UnitOfWork.GetRepository<Website>().GetTableAsNoTracking()
                .Select(o => new
                {
                    o.Id,
                    o.Name,
                })
                .ToDictionaryAsync(o => o.Name, o => o.Id, StringComparer.OrdinalIgnoreCase, cancellationToken).ConfigureAwait(false);
        }

        internal static async Task DeleteEntities<T>(
            ICollection<Guid> entityIdsToKeep,
            IUnitOfWork unitOfWork,
            IJobLogger logger,
            int batchSize,
            CancellationToken cancellationToken = default)
            where T : EntityBase
        {
            logger.Info($"Start deletes for {typeof(T).Name}");
            var stopwatch = Stopwatch.StartNew();
            var repository = unitOfWork.GetRepository<T>();
            try
            {
                // With fewer than 1000 ids to keep, one predicate delete goes to the repository.
                // Larger keep-lists are turned into explicit lists of ids to delete, computed in
                // memory and removed in batches.
                if (entityIdsToKeep.Count < 1000)
                {
                    repository.BatchDelete(o => !entityIdsToKeep.Contains(o.Id), batchSize, timeout: 150);
                }
                else
                {
                    var allIdsInDb = await repository.GetTable().AsNoTracking().Select(o => o.Id).ToArrayAsync(cancellationToken).ConfigureAwait(false);
                    // Except also drops duplicate ids.
                    var idsToDelete = allIdsInDb.Except(entityIdsToKeep).ToArray();
                    var numberOfBatches = ((long)idsToDelete.Length).GetNumberOfBatches(batchSize);
                    for (var i = 0; i < numberOfBatches; i++)
                    {
                        // Cancellation is checked only between batches, so a batch already running
                        // is not interrupted.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Batch i covers array positions i*batchSize to i*batchSize+batchSize-1.
                        // With batchSize 200, batch 2 takes positions 400 to 599.
                        var idsToDeleteInBatch = idsToDelete.Skip(i * batchSize).Take(batchSize);
                        repository.BatchDelete(o => idsToDeleteInBatch.Contains(o.Id), batchSize, timeout: 150);
                    }
                }
            }
            catch (SqlException ex)
            {
                // The SqlException is logged and not rethrown, so the save and the closing log
                // entry still run.
                logger.Error(ex.ToString());
            }

            await unitOfWork.SaveAsync(cancellationToken).ConfigureAwait(false);

            stopwatch.Stop();
            logger.Info($"End deletes for {typeof(T).Name}, {stopwatch.ElapsedMilliseconds} ms");
        }

        internal static string GetTableNameForEntity<TEntity>()
            where TEntity : EntityBase
        {
            // Only the attribute's Name is used, and any Schema it carries is ignored.
            var tableName = typeof(TEntity).GetCustomAttribute<TableAttribute>()?.Name;
            if (tableName == null)
            {
                throw new InvalidOperationException("Unable to determine table name for " + typeof(TEntity).FullName);
            }

            return tableName;
        }

        private static string QuoteIdentifier(string? identifier)
        {
            // Brackets the name and doubles any closing bracket, so a]b becomes [a]]b] and null
            // gives [].
            return "[" + (identifier ?? string.Empty).Replace("]", "]]") + "]";
        }

        private static bool AddContentManagerSupport<TEntity>(TEntity entity)
            where TEntity : EntityBase
        {
            var key = typeof(TEntity);
            if (!contentManagerAccessors.TryGetValue(key, out var accessor))
            {
                // hydrated entity may not have content manager initialized
                // so use reflection to check if there is a backing property for content manager
                contentManagerAccessors[key] = accessor = typeof(TEntity)
                    .GetProperties().FirstOrDefault(o => o.PropertyType == typeof(ContentManager));
            }

            if (accessor == null)
            {
                // False means the type has no ContentManager property. CreateEntity ignores the
                // return value.
                return false;
            }

            // An existing ContentManager is left as it is.
            if (accessor.GetValue(entity) != null)
            {
                return true;
            }

            accessor.SetValue(entity, new ContentManager { Id = GenerateGuid() });

            return true;
        }

        private static Guid GenerateGuid()
        {
            // Starts from random bytes and overwrites the last six: bytes 10 and 11 with the day
            // count since 1900-01-01, and bytes 12 to 15 with the scaled time of day. Ids
            // generated later therefore carry larger values in those positions.
            byte[] guidArray = Guid.NewGuid().ToByteArray();
            DateTime dateTime = DateTime.UtcNow;
            var days = new TimeSpan(dateTime.Ticks - BaseDateTicks);
            var timeOfDay = dateTime.TimeOfDay;

            // Get the days and milliseconds which will be used to build
            // the byte string
            byte[] daysArrayBinary = BitConverter.GetBytes(days.Days);
            // At 12:00 UTC, TotalMilliseconds is 43,200,000, which gives 12,960,001 after the
            // division and the truncation to long.
            var timeTicks = timeOfDay.TotalMilliseconds / 3.333333;
            byte[] timeArray = BitConverter.GetBytes((long)timeTicks);

            // Reverse the bytes to match SQL Servers ordering
            Array.Reverse(daysArrayBinary);
            // On a little-endian machine the reversal puts the most significant byte first, so the
            // last elements hold the low-order bytes.
            Array.Reverse(timeArray);

            // Copy the bytes into the guid
            Array.Copy(daysArrayBinary, daysArrayBinary.Length - 2, guidArray, guidArray.Length - 6, 2);
            // Only the low 32 bits of the time value are kept, at positions 12 to 15.
            Array.Copy(timeArray, timeArray.Length - 4, guidArray, guidArray.Length - 4, 4);

            return new Guid(guidArray);
        }
    }
}
