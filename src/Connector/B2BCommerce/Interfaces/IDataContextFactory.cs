/*
 * Declares how a sync context is produced. A caller first checks CanCreate with a type, then calls
 * Create with the data, settings, cache and logging services.
 */
using System;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Plugins.Caching.EntityCacheRunners;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

/// <summary>
/// The type parameter is covariant, so a factory for a concrete context can be held as
/// IDataContextFactory&lt;ISyncContext&gt;.
/// </summary>
public interface IDataContextFactory<out TSyncContext>
    where TSyncContext : ISyncContext
{
    bool CanCreate(Type recordType);

    TSyncContext Create(IUnitOfWork unitOfWork, IEntityDefinitionProvider entityDefinitionProvider, IntegrationConnectorSettings integrationConnectorSettings, IEntityCacheRunnerHelper entityCacheRunnerHelper, IJobLogger jobLogger);
}
