/*
 * Four boolean switches for how a mapped attribute is used: filter, comparison, display on product
 * and search.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    public class PropertyMapping
    {
        public bool AttributeIsFilter { get; set; }

        public bool AttributeIsComparable { get; set; }

        public bool AttributeIncludeOnProduct { get; set; }

        public bool AttributeIsSearchable { get; set; }
    }
}
