namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http
{
	/// <summary>
	/// A request whose reply is read as <typeparamref name="TResult"/>.
	/// </summary>
	public interface IEndpointRequest<out TResult> : IEndpointRequest
	{
	}
}
