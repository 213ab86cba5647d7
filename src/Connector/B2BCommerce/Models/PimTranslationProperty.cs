/*
 * Deserialized PIM translation naming a parent row by id and table, the property name, its
 * language and the translated value.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;

    public class PimTranslationProperty
    {
        public Guid ParentId { get; set; }

        public PimLanguage? Language { get; set; }

        public string ParentTable { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string TranslatedValue { get; set; } = string.Empty;
    }
}
