/*
 * Wraps the static ConnectionStringProvider.Current behind an injectable interface, so callers
 * need not use the static accessor.
 */
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Core.Interfaces.Providers;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    internal interface IConnectionStringProvider : ISingletonLifetime, IDependency
    {
        string ConnectionString { get; }
    }

    internal class DefaultConnectionStringProvider : IConnectionStringProvider
    {
        /// <summary>
        /// Read afresh from Current on every access; nothing is cached here.
        /// </summary>
        public string ConnectionString => ConnectionStringProvider.Current.ConnectionString;
    }
}
