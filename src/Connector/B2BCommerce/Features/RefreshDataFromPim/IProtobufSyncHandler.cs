/*
 * Async handler that receives the shared DataContext and a base endpoint request; implementations
 * are registered as dependencies.
 */
using System.Threading.Tasks;

using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim
{
	internal interface IProtobufSyncHandler : IDependency
	{
		Task Handle(DataContext context, IEndpointRequest baseRequest);
	}
}
