/*
 * Request body describing product dictionary fields: each entry has a field name, data type and
 * control types, flags marking it as a specification and/or attribute, and length, value and
 * decimal limits.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System.Collections.Generic;

    public class SyncProductDictionariesRequest
    {
        public List<IscProductDictionary> IscProductDictionaries { get; set; } = new List<IscProductDictionary>();

        public class IscProductDictionary
        {
            public bool IsSpecification { get; set; }

            public bool IsAttribute { get; set; }

            /// <summary>
            /// Length and value bounds and the decimal count are zero unless set, and the strings
            /// start empty rather than null.
            /// </summary>
            public int MinimumLength { get; set; }

            public int MaximumLength { get; set; }

            public decimal MinimumValue { get; set; }

            public decimal MaximumValue { get; set; }

            public int MaximumDecimals { get; set; }

            public string FieldName { get; set; } = string.Empty;

            public string DataType { get; set; } = string.Empty;

            public string ControlTypes { get; set; } = string.Empty;
        }
    }
}
