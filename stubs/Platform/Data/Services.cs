// Stand-in for the commerce platform (see README): the platform services the connector is handed,
// each doing the plain work its callers need on the stand-in's entity store.
using System.Reflection;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.ApplicationDictionary.Internal;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Core.Services;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.Enums;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Plugins.Caching.EntityCacheRunners;
using Jalnotec.Public.Integration.Plugins.Postprocessor.Pipelines;
using Jalnotec.Public.Integration.Plugins.Postprocessor.Pipelines.Parameters;

namespace Jalnotec.Data
{
    /// <summary>
    /// Entity definitions: the entity's public scalar properties, plus the PropertyConfiguration rows
    /// of its EntityConfiguration, which give the SyncToPim flags and declare the custom properties.
    /// </summary>
    public sealed class EntityDefinitionProvider(IUnitOfWorkFactory unitOfWorkFactory) : IEntityDefinitionProvider, ISingletonLifetime
    {
        public EntityDefinitionDto GetByNameForRoles(string entityName, ICollection<string> roles)
        {
            var unitOfWork = unitOfWorkFactory.GetUnitOfWork();
            var entityConfiguration = unitOfWork.GetRepository<EntityConfiguration>().GetTableAsNoTracking()
                .FirstOrDefault(o => o.Name.ToLower() == entityName.ToLower());
            var configurations = entityConfiguration is null ? [] : unitOfWork.GetRepository<PropertyConfiguration>().GetTableAsNoTracking()
                .Where(o => o.EntityConfigurationId == entityConfiguration.Id).ToList();
            var entityType = typeof(EntityBase).Assembly.GetType("Jalnotec.Data.Entities." + entityName, false, true);
            var properties = (entityType?.GetProperties(BindingFlags.Public | BindingFlags.Instance) ?? [])
                .Where(o => o.PropertyType == typeof(string) || o.PropertyType.IsValueType || o.PropertyType.IsSubclassOf(typeof(EntityBase)))
                .Select(o => new PropertyDefinitionDto
                {
                    Name = o.Name,
                    PropertyType = o.PropertyType,
                    CanView = true,
                    CanEdit = o.CanWrite && o.Name != nameof(EntityBase.Id),
                    SyncToPim = configurations.Any(c => c.Name.Equals(o.Name, StringComparison.OrdinalIgnoreCase) && c.SyncToPim),
                })
                .ToList();
            properties.AddRange(configurations
                .Where(c => !properties.Any(o => o.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
                .Select(c => new PropertyDefinitionDto { Name = c.Name, PropertyType = typeof(string), CanView = true, CanEdit = true, IsCustomProperty = true, SyncToPim = c.SyncToPim }));
            return new EntityDefinitionDto { Name = entityName, Properties = properties };
        }
    }

    /// <summary>The stand-in's properties carry no validators, so there is never a value to read.</summary>
    public sealed class DataTypeValidatorValidationValueReader : IDataTypeValidatorValidationValueReader, ISingletonLifetime
    {
        public object? GetValidationValue(object? dataTypeValidator, DataTypeValidationValueType valueType) => null;
    }

    public sealed class EntityCacheRunnerHelper(IUnitOfWorkFactory unitOfWorkFactory) : IEntityCacheRunnerHelper, ISingletonLifetime
    {
        public object GetDataProvider() => unitOfWorkFactory.GetUnitOfWork().DataProvider;
    }

    /// <summary>Builds the field map of each product that the PIM is asked to establish.</summary>
    public sealed class PostprocessorPipeline(IUnitOfWorkFactory unitOfWorkFactory) : IPostprocessorPipeline, ISingletonLifetime
    {
        public PopulateJalnotecPimProductsResult PopulateJalnotecPimProducts(PopulateJalnotecPimProductsParameter parameter)
        {
            var products = unitOfWorkFactory.GetUnitOfWork().GetRepository<Product>().GetTableAsNoTracking()
                .Where(o => parameter.ErpNumbers.Contains(o.ErpNumber)).ToList();
            var missing = parameter.ErpNumbers.Except(products.Select(o => o.ErpNumber), StringComparer.OrdinalIgnoreCase).ToList();
            return new PopulateJalnotecPimProductsResult
            {
                ResultCode = missing.Count == 0 ? ResultCode.Success : ResultCode.Error,
                Message = missing.Count == 0 ? string.Empty : "Products not found: " + string.Join(", ", missing),
                JalnotecPimProducts = products.Select(o => new Dictionary<string, object>
                {
                    ["ErpNumber"] = o.ErpNumber,
                    ["Name"] = o.Name,
                    ["ShortDescription"] = o.ShortDescription,
                    ["UrlSegment"] = o.UrlSegment,
                }).ToList(),
            };
        }
    }

    /// <summary>A job log that keeps its lines for the caller to read back, and echoes them if asked.</summary>
    public sealed class JobLogger(TextWriter? echo = null) : IJobLogger
    {
        public List<string> Lines { get; } = [];

        public void AddLogMessage(IntegrationJob integrationJob, IntegrationJobLogType jobLogType, string message) => Write(jobLogType.ToString(), message);

        public void Debug(string message) => Write("Debug", message);

        public void Debug(string message, JobDefinitionStep jobDefinitionStep) => Debug(message);

        public void DebugOrInfo(string message, bool logAsDebug) => Write(logAsDebug ? "Debug" : "Info", message);

        public void DebugOrInfo(string message, JobDefinitionStep jobDefinitionStep, bool logAsDebug) => DebugOrInfo(message, logAsDebug);

        public void Error(string message) => Write("Error", message);

        public void Error(string message, JobDefinitionStep jobDefinitionStep) => Error(message);

        public void Fatal(string message) => Write("Fatal", message);

        public void Fatal(string message, JobDefinitionStep jobDefinitionStep) => Fatal(message);

        public void Info(string message) => Write("Info", message);

        public void Info(string message, JobDefinitionStep jobDefinitionStep) => Info(message);

        public void LogMissingLookup(string message, LookupErrorHandlingType lookupErrorHandling) => Write("Warning", message);

        public bool ThresholdReached() => false;

        public bool TryAddLogMessage(IntegrationJobLogType jobLogType, string message)
        {
            Write(jobLogType.ToString(), message);
            return true;
        }

        public void Warning(string message) => Write("Warning", message);

        public void Warning(string message, JobDefinitionStep jobDefinitionStep) => Warning(message);

        private void Write(string level, string message)
        {
            var line = $"{level}: {message}";
            lock (Lines)
            {
                Lines.Add(line);
            }

            echo?.WriteLine(line);
        }
    }
}
