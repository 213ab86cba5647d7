/*
 * Payload carrying the languages to sync to the PIM, each given by its code and a flag marking the
 * default.
 */
using System.Collections.Generic;
using Jalnotec.Pim.Data.Protos;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.PushDataToPim
{
    public class SyncLanguagesRequest
    {
        public List<Language> Languages { get; set; } = new();
        public class Language
        {
            public string LanguageCode { get; set; } = string.Empty;
            public bool IsDefault { get; set; }
        }
    }
}
