/*
 * Carries a language code as a PIM model.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    public class PimLanguage
    {
        public string LanguageCode { get; set; } = string.Empty;
    }
}
