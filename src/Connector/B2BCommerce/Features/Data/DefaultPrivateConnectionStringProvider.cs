/*
 * Wraps the admin connection string from the static PrivateConnectionStringProvider.Current behind
 * its own injectable interface, separate from the ordinary connection string provider.
 */
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Core.Providers;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    internal interface IPrivateConnectionStringProvider : ISingletonLifetime, IDependency
    {
        string AdminConnectionString { get; }
    }

    internal class DefaultPrivateConnectionStringProvider : IPrivateConnectionStringProvider
    {
        /// <summary>
        /// Looked up on each access rather than cached.
        /// </summary>
        public string AdminConnectionString => PrivateConnectionStringProvider.Current.AdminConnectionString;
    }
}
