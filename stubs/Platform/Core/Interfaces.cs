// Stand-in for the commerce platform (see README): the interfaces, attributes and enums that the
// connector compiles against, with the members it calls and no others.
using System.Collections.ObjectModel;
using System.Data;
using System.Linq.Expressions;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Services;
using Jalnotec.Data.Entities;
using Jalnotec.Data.Entities.Dtos;
using Jalnotec.Integration.Enums;
using Jalnotec.Public.Integration.Plugins.Postprocessor.Pipelines.Parameters;

namespace Jalnotec.Core.Interfaces.Dependency
{
    /// <summary>Marks a type the platform's container registers.</summary>
    public interface IDependency
    {
    }

    /// <summary>One instance for the whole process.</summary>
    public interface ISingletonLifetime
    {
    }

    /// <summary>A new instance for each resolution.</summary>
    public interface ITransientLifetime
    {
    }

    /// <summary>The name under which the platform finds a postprocessor.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DependencyNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }
}

namespace Jalnotec.Core.Interfaces.Data
{
    public interface IBusinessObject
    {
    }

    public interface IDataProviderConfiguration
    {
        bool ChangeTrackingEnabled { get; }

        bool ProxyCreationEnabled { get; }

        bool LazyLoadingEnabled { get; }
    }

    public interface IDataProvider
    {
        IDbConnection DbConnection { get; }

        IDataProviderConfiguration GetConfiguration();

        void SetConfiguration(IDataProviderConfiguration configuration);

        IEnumerable<T> SqlQuery<T>(string sql, Collection<IDbDataParameter>? parameters, bool useTransaction, int commandTimeout);

        T SqlExecuteScalar<T>(string sql, Collection<IDbDataParameter> parameters, int commandTimeout);

        int SqlExecuteNonQuery(string sql, Collection<IDbDataParameter> parameters, int commandTimeout, bool useTransaction);
    }

    public interface IRepository<T>
        where T : class, IBusinessObject
    {
        IQueryable<T> GetTable();

        IQueryable<T> GetTableAsNoTracking();

        IEnumerable<T> GetTableLocal();

        T? Get(object id);

        T Create();

        void Insert(T entity);

        void Delete(T entity);

        int BatchDelete(Expression<Func<T, bool>> predicate, int batchSize, int timeout);

        IBusinessObject CreateAsBusinessObject();

        IBusinessObject? GetByNaturalKeyAsBusinessObject(params object?[] naturalKeys);

        void InsertAsBusinessObject(IBusinessObject businessObject);

        void DeleteAsBusinessObject(IBusinessObject businessObject);
    }

    public interface IUnitOfWork
    {
        IDataProvider DataProvider { get; }

        IRepository<T> GetRepository<T>()
            where T : class, IBusinessObject;

        T GetTypedRepository<T>()
            where T : class;

        void Save();

        Task SaveAsync(CancellationToken cancellationToken);

        void Clear(bool clearAll);
    }

    public interface IUnitOfWorkFactory
    {
        IUnitOfWork GetUnitOfWork();
    }
}

namespace Jalnotec.Data.Repositories.Interfaces
{
    public interface ILanguageRepository
    {
        IEnumerable<LanguageDto> GetCachedLanguages();

        LanguageDto GetCachedDefault();
    }

    public interface IPersonaRepository
    {
        PersonaDto GetCachedDefault();
    }
}

namespace Jalnotec.Core.ApplicationDictionary
{
    public class PropertyDefinitionDto
    {
        public string Name { get; set; } = string.Empty;

        public Type PropertyType { get; set; } = typeof(string);

        public bool CanView { get; set; }

        public bool CanEdit { get; set; }

        public bool IsCustomProperty { get; set; }

        public bool SyncToPim { get; set; }

        public object? ControlType { get; set; }

        public object? DataTypeValidator { get; set; }
    }

    public class EntityDefinitionDto
    {
        public string Name { get; set; } = string.Empty;

        public ICollection<PropertyDefinitionDto> Properties { get; set; } = new List<PropertyDefinitionDto>();
    }

    public interface IEntityDefinitionProvider
    {
        EntityDefinitionDto GetByNameForRoles(string entityName, ICollection<string> roles);
    }
}

namespace Jalnotec.Core.ApplicationDictionary.Internal
{
    public enum DataTypeValidationValueType
    {
        MinimumLength,
        MaximumLength,
        MinimumValue,
        MaximumValue,
        MaximumDecimals,
    }

    public interface IDataTypeValidatorValidationValueReader
    {
        object? GetValidationValue(object? dataTypeValidator, DataTypeValidationValueType valueType);
    }
}

namespace Jalnotec.Core.Services
{
    public enum ResultCode
    {
        Success,
        Error,
    }
}

namespace Jalnotec.Integration.Enums
{
    public enum IntegrationConnectorType
    {
        PostProcessor = 1,
        JalnotecPim = 5,
    }

    public enum IntegrationJobLogType
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal,
    }

    public enum JobDefinitionType
    {
        DataIn,
        DataOut,
    }

    public enum LookupErrorHandlingType
    {
        Ignore,
        Warning,
        Error,
    }
}

namespace Jalnotec.Integration.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IntegrationConnectorAttribute : Attribute
    {
        public IntegrationConnectorType IntegrationConnectorType { get; set; }
    }
}

namespace Jalnotec.Integration.WebService.Interfaces
{
    public interface IJobLogger
    {
        void AddLogMessage(IntegrationJob integrationJob, IntegrationJobLogType jobLogType, string message);

        void Debug(string message);

        void Debug(string message, JobDefinitionStep jobDefinitionStep);

        void DebugOrInfo(string message, bool logAsDebug);

        void DebugOrInfo(string message, JobDefinitionStep jobDefinitionStep, bool logAsDebug);

        void Error(string message);

        void Error(string message, JobDefinitionStep jobDefinitionStep);

        void Fatal(string message);

        void Fatal(string message, JobDefinitionStep jobDefinitionStep);

        void Info(string message);

        void Info(string message, JobDefinitionStep jobDefinitionStep);

        void LogMissingLookup(string message, LookupErrorHandlingType lookupErrorHandling);

        bool ThresholdReached();

        bool TryAddLogMessage(IntegrationJobLogType jobLogType, string message);

        void Warning(string message);

        void Warning(string message, JobDefinitionStep jobDefinitionStep);
    }

    public interface IJobPostprocessor
    {
        IntegrationJob IntegrationJob { get; set; }

        IJobLogger JobLogger { get; set; }

        void Execute(DataSet dataSet, CancellationToken cancellationToken);

        void Cancel();
    }
}

namespace Jalnotec.Plugins.Caching.EntityCacheRunners
{
    public interface IEntityCacheRunnerHelper
    {
        object GetDataProvider();
    }
}

namespace Jalnotec.Public.Integration.Plugins.Postprocessor.Pipelines.Parameters
{
    public class PopulateJalnotecPimProductsParameter
    {
        public List<string> ErpNumbers { get; set; } = [];
    }
}

namespace Jalnotec.Public.Integration.Plugins.Postprocessor.Pipelines
{
    public class PopulateJalnotecPimProductsResult
    {
        public ResultCode ResultCode { get; set; }

        public string Message { get; set; } = string.Empty;

        public IList<Dictionary<string, object>> JalnotecPimProducts { get; set; } = new List<Dictionary<string, object>>();
    }

    public interface IPostprocessorPipeline
    {
        PopulateJalnotecPimProductsResult PopulateJalnotecPimProducts(PopulateJalnotecPimProductsParameter parameter);
    }
}
