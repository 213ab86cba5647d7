namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    /// <summary>
    /// A row of the pimActions table: a data action that has run, and the context it ran in.
    /// </summary>
    internal class DataAction
    {
        public string ActionName { get; set; } = string.Empty;

        public string? Context { get; set; }
    }
}
