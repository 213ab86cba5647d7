/*
 * Payload listing the websites to sync to the PIM, each with its name and website identifier.
 */
using System;
using System.Collections.Generic;
using Jalnotec.Pim.Data.Protos;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.PushDataToPim
{
    public class SyncWebsitesRequest
    {
        public List<Website> Websites { get; set; } = new();
        public class Website
        {
            public string Name { get; set; } = string.Empty;
            public Guid IscWebsiteId { get; set; }
        }
    }
}
