/*
 * Declares the services a sync context passes to converters and handlers: a unit of work, a job
 * logger and entity definitions.
 */
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Integration.WebService.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

public interface ISyncContext
{
    IUnitOfWork UnitOfWork { get; set; }
    
    IJobLogger JobLogger { get; set; }
    
    /// <summary>
    /// The property is get-only here, though both shown contexts add a setter.
    /// </summary>
    IEntityDefinitionProvider EntityDefinitionProvider { get; }
}
