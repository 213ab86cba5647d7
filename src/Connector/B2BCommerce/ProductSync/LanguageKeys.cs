/*
 * Read-only pair of a language code and whether that language is the default.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    public struct LanguageKeys
    {
        public LanguageKeys(string languageCode, bool isDefault)
        {
            this.LanguageCode = languageCode;
            this.IsDefault = isDefault;
        }

        public string LanguageCode { get; }

        public bool IsDefault { get; }
    }
}
