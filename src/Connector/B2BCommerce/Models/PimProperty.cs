/*
 * PIM property model holding only a name.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    public class PimProperty
    {
        public string Name { get; set; } = string.Empty;
    }
}
