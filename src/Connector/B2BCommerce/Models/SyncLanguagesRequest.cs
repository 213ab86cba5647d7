/*
 * Request body listing languages by code, each flagged as default or not; the list starts empty
 * rather than null.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System.Collections.Generic;

    public class SyncLanguagesRequest
    {
        public List<Language> Languages { get; set; } = new List<Language>();

        public class Language
        {
            public bool IsDefault { get; set; }

            public string LanguageCode { get; set; } = string.Empty;
        }
    }
}
