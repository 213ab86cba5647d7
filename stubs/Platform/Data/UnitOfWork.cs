// Stand-in for the commerce platform (see README): the unit of work. Entities live in an EF Core
// InMemory database shared by every unit of work of a run, so a job reads what the start put there;
// RawSqlQueries.cs answers the connector's FromSqlRaw queries over it.
// The data provider also holds, in the non-public field "commerceContext", a relational DbContext on
// the SQL Server connection string; the connector begins transactions on it and runs raw SQL on its
// connection.
using System.Collections.ObjectModel;
using System.Data;
using System.Linq.Expressions;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Core.Interfaces.Providers;
using Jalnotec.Data.Entities;
using Jalnotec.Data.Entities.Dtos;
using Jalnotec.Data.Extensions;
using Jalnotec.Data.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Jalnotec.Data
{
    public class DataProviderConfiguration : IDataProviderConfiguration
    {
        public DataProviderConfiguration()
        {
        }

        public DataProviderConfiguration(IDataProviderConfiguration source)
        {
            ChangeTrackingEnabled = source.ChangeTrackingEnabled;
            ProxyCreationEnabled = source.ProxyCreationEnabled;
            LazyLoadingEnabled = source.LazyLoadingEnabled;
        }

        public bool ChangeTrackingEnabled { get; set; } = true;

        public bool ProxyCreationEnabled { get; set; } = true;

        public bool LazyLoadingEnabled { get; set; } = true;
    }

    /// <summary>The entity store: every entity type of the platform, in one InMemory database.</summary>
    public sealed class CommerceContext(DbContextOptions<CommerceContext> options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            foreach (var type in typeof(EntityBase).Assembly.GetTypes().Where(o => o.IsSubclassOf(typeof(EntityBase)) && !o.IsAbstract))
            {
                modelBuilder.Entity(type);
            }
        }
    }

    /// <summary>The relational side: only its connection and transactions are used.</summary>
    public sealed class SqlServerContext(DbContextOptions<SqlServerContext> options) : DbContext(options)
    {
    }

    public sealed class UnitOfWorkFactory : IUnitOfWorkFactory, ISingletonLifetime
    {
        /// <summary>Name of the InMemory database; the start sets one per run.</summary>
        public static string DatabaseName { get; set; } = "commerce";

        public IUnitOfWork GetUnitOfWork() => new UnitOfWork();
    }

    public sealed class UnitOfWork : IUnitOfWork
    {
        private readonly CommerceContext context;
        private readonly DataProvider dataProvider;

        public UnitOfWork()
        {
            context = new CommerceContext(new DbContextOptionsBuilder<CommerceContext>()
                .UseInMemoryDatabase(UnitOfWorkFactory.DatabaseName)
                .UseLazyLoadingProxies()
                .AddInterceptors(RawSqlQueries.Instance)
                .ConfigureWarnings(o => o.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.InMemoryEventId.TransactionIgnoredWarning))
                .Options);
            dataProvider = new DataProvider(context);
        }

        public IDataProvider DataProvider => dataProvider;

        public IRepository<T> GetRepository<T>()
            where T : class, IBusinessObject => new Repository<T>(context);

        public T GetTypedRepository<T>()
            where T : class
        {
            object repository = typeof(T) == typeof(ILanguageRepository) ? new LanguageRepository(context)
                : typeof(T) == typeof(IPersonaRepository) ? new PersonaRepository(context)
                : throw new NotSupportedException(typeof(T).Name);
            return (T)repository;
        }

        public void Save()
        {
            Stamp();
            context.SaveChanges();
        }

        public Task SaveAsync(CancellationToken cancellationToken)
        {
            Stamp();
            return context.SaveChangesAsync(cancellationToken);
        }

        public void Clear(bool clearAll) => context.ChangeTracker.Clear();

        private void Stamp()
        {
            var now = DateTimeOffset.Now;
            foreach (var entry in context.ChangeTracker.Entries<EntityBase>())
            {
                if (entry.State == EntityState.Added && entry.Entity.CreatedOn == default)
                {
                    entry.Entity.CreatedOn = now;
                }

                if (entry.State is EntityState.Added or EntityState.Modified)
                {
                    entry.Entity.ModifiedOn = now;
                }
            }
        }
    }

    public sealed class DataProvider : IDataProvider
    {
        // Declared first: the connector finds the DbContext by reflection on non-public fields.
        private readonly DbContext commerceContext;
        private readonly CommerceContext entityContext;
        private IDataProviderConfiguration configuration = new DataProviderConfiguration();

        internal DataProvider(CommerceContext entityContext)
        {
            this.entityContext = entityContext;
            commerceContext = new SqlServerContext(new DbContextOptionsBuilder<SqlServerContext>()
                .UseSqlServer(ConnectionStringProvider.Current.ConnectionString).Options);
        }

        public IDbConnection DbConnection
        {
            get
            {
                var connection = commerceContext.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                {
                    commerceContext.Database.OpenConnection();
                }

                return connection;
            }
        }

        public IDataProviderConfiguration GetConfiguration() => configuration;

        public void SetConfiguration(IDataProviderConfiguration configuration)
        {
            this.configuration = configuration;
            entityContext.ChangeTracker.AutoDetectChangesEnabled = configuration.ChangeTrackingEnabled;
            entityContext.ChangeTracker.LazyLoadingEnabled = configuration.LazyLoadingEnabled;
        }

        public IEnumerable<T> SqlQuery<T>(string sql, Collection<IDbDataParameter>? parameters, bool useTransaction, int commandTimeout) =>
            Run(sql, parameters, commandTimeout, useTransaction, command =>
            {
                var rows = new List<T>();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    rows.Add((T)Convert.ChangeType(reader.GetValue(0), typeof(T), System.Globalization.CultureInfo.InvariantCulture));
                }

                return rows;
            });

        public T SqlExecuteScalar<T>(string sql, Collection<IDbDataParameter> parameters, int commandTimeout) =>
            Run(sql, parameters, commandTimeout, false, command => command.ExecuteScalar() is { } value and not DBNull
                ? (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
                : default!);

        public int SqlExecuteNonQuery(string sql, Collection<IDbDataParameter> parameters, int commandTimeout, bool useTransaction) =>
            Run(sql, parameters, commandTimeout, useTransaction, command => command.ExecuteNonQuery());

        private TResult Run<TResult>(string sql, Collection<IDbDataParameter>? parameters, int commandTimeout, bool useTransaction, Func<IDbCommand, TResult> execute)
        {
            var connection = DbConnection;
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = commandTimeout;
            foreach (var parameter in parameters ?? [])
            {
                command.Parameters.Add(parameter);
            }

            // A command joins the transaction already open on the connection; otherwise it gets
            // its own when asked for one.
            var current = commerceContext.Database.CurrentTransaction?.GetDbTransaction();
            using var own = current is null && useTransaction ? connection.BeginTransaction() : null;
            command.Transaction = current ?? own;
            var result = execute(command);
            own?.Commit();
            command.Parameters.Clear();
            return result;
        }
    }

    public sealed class Repository<T>(CommerceContext context) : IRepository<T>
        where T : class, IBusinessObject
    {
        private DbSet<T> Set => context.Set<T>();

        public IQueryable<T> GetTable() => Set;

        public IQueryable<T> GetTableAsNoTracking() => Set.AsNoTracking();

        public IEnumerable<T> GetTableLocal() => Set.Local;

        public T? Get(object id) => Guid.TryParse(id?.ToString(), out var guid) ? Set.Find(guid) : null;

        public T Create()
        {
            var entity = Activator.CreateInstance<T>();
            if (entity is EntityBase entityBase)
            {
                entityBase.Id = Guid.NewGuid();
            }

            return entity;
        }

        public void Insert(T entity) => Set.Add(entity);

        public void Delete(T entity) => Set.Remove(entity);

        public int BatchDelete(Expression<Func<T, bool>> predicate, int batchSize, int timeout)
        {
            var rows = Set.Where(predicate).ToList();
            Set.RemoveRange(rows);
            context.SaveChanges();
            return rows.Count;
        }

        public IBusinessObject CreateAsBusinessObject() => Create();

        /// <summary>Finds an entity by its natural key, among tracked entities first, then in the store.</summary>
        public IBusinessObject? GetByNaturalKeyAsBusinessObject(params object?[] naturalKeys)
        {
            var keys = typeof(T).NaturalKeys().ToArray();
            bool Matches(T entity) => keys.Select((key, i) => Equals(Normalize(key.GetValue(entity)), Normalize(naturalKeys.ElementAtOrDefault(i)))).All(o => o);
            return Set.Local.FirstOrDefault(Matches) ?? Set.AsEnumerable().FirstOrDefault(Matches);
        }

        public void InsertAsBusinessObject(IBusinessObject businessObject) => Insert((T)businessObject);

        public void DeleteAsBusinessObject(IBusinessObject businessObject) => Delete((T)businessObject);

        private static object? Normalize(object? value) => value is string text ? text.ToUpperInvariant() : value is Guid guid && guid == Guid.Empty ? null : value;
    }

    public sealed class LanguageRepository(CommerceContext context) : ILanguageRepository
    {
        public IEnumerable<LanguageDto> GetCachedLanguages() =>
            context.Set<Language>().AsNoTracking().Select(o => new LanguageDto { Id = o.Id, LanguageCode = o.LanguageCode, IsDefault = o.IsDefault }).ToList();

        public LanguageDto GetCachedDefault() => GetCachedLanguages().FirstOrDefault(o => o.IsDefault) ?? GetCachedLanguages().First();
    }

    public sealed class PersonaRepository(CommerceContext context) : IPersonaRepository
    {
        public PersonaDto GetCachedDefault() =>
            context.Set<Persona>().AsNoTracking().OrderByDescending(o => o.IsDefault).Select(o => new PersonaDto { Id = o.Id }).First();
    }
}
