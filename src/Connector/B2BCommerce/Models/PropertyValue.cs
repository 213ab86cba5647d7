/*
 * Pairs a property value with its display sequence.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    public class PropertyValue
    {
        public int DisplaySequence { get; set; }

        public string Value { get; set; } = string.Empty;
    }
}
