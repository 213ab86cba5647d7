/*
 * Holds one flag reporting whether an operation succeeded; false by default.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    public class SyncResult
    {
        public bool IsSuccess { get; set; }
    }
}
