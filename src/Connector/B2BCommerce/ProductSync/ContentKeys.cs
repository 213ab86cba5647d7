/*
 * Read-only value combining content manager, language and persona ids with device type, HTML and
 * revision; default struct equality compares all six, so a changed revision or HTML yields a
 * different key.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct ContentKeys
    {
        public ContentKeys(Guid contentManagerId, Guid languageId, Guid personaId, string deviceType, string html, int revision)
        {
            this.ContentManagerId = contentManagerId;
            this.LanguageId = languageId;
            this.PersonaId = personaId;
            this.DeviceType = deviceType;
            this.Html = html;
            this.Revision = revision;
        }

        public Guid ContentManagerId { get; }

        public Guid LanguageId { get; }

        public Guid PersonaId { get; }

        public string DeviceType { get; }

        public string Html { get; }

        public int Revision { get; }
    }
}
