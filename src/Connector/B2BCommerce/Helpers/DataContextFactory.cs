/*
 * Picks a sync-context factory by the requested context type and builds that context from shared
 * job services. The factory list is fixed at construction, either the four built-in factories or
 * an injected collection. Create asks each factory in turn whether it can handle the type, and the
 * first one that says yes builds the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Plugins.Caching.EntityCacheRunners;
using Jalnotec.Pim.Connector.B2BCommerce.CategoryTreeAuditSync;
using Jalnotec.Pim.Connector.B2BCommerce.CategoryTreePropertyAuditSync;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.ProductSync;
using Jalnotec.Pim.Connector.B2BCommerce.PropertyAuditSync;

namespace Jalnotec.Pim.Connector.B2BCommerce.Helpers;

public class DataContextFactory
{
    /// <summary>
    /// Enumeration order decides the winner when more than one factory accepts the same type.
    /// </summary>
    private readonly ICollection<IDataContextFactory<ISyncContext>> dataContextFactories;

    public DataContextFactory() : this(new IDataContextFactory<ISyncContext>[]
    {
        new ProductSyncContextFactory(),
        new PropertyAuditSyncContextFactory(),
        new CategoryTreeAuditSyncContextFactory(),
        new CategoryTreePropertyAuditSyncContextFactory(),
    })
    {
    }

    /// <summary>
    /// Lets callers supply their own factory list in place of the default set; the collection is
    /// stored as given.
    /// </summary>
    internal DataContextFactory(ICollection<IDataContextFactory<ISyncContext>> dataContextFactories)
    {
        this.dataContextFactories = dataContextFactories;
    }

    public virtual TSyncContext Create<TSyncContext>(
        IUnitOfWork unitOfWork,
        IEntityDefinitionProvider entityDefinitionProvider,
        IntegrationConnectorSettings integrationConnectorSettings,
        IEntityCacheRunnerHelper entityCacheRunnerHelper,
        IJobLogger jobLogger)
        where TSyncContext : class, ISyncContext
    {
        // If the matching factory returns null, or an object that is not TSyncContext, the pattern
        // test fails and control falls through to the throw, the same as when no factory matches.
        if (dataContextFactories.FirstOrDefault(o =>
                o.CanCreate(typeof(TSyncContext)))?.Create(unitOfWork,
                    entityDefinitionProvider,
                    integrationConnectorSettings,
                    entityCacheRunnerHelper,
                    jobLogger) is TSyncContext result)
        {
            return result;
        }

        // The caller gets a plain Exception naming the requested type; there is no null return
        // path.
        throw new Exception($"No factory to create context of type {typeof(TSyncContext)}");
    }
}
