/*
 * Request body listing websites, each given as a Guid identifier and a name; the list starts empty
 * rather than null.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;
    using System.Collections.Generic;

    public class SyncWebsitesRequest
    {
        public List<Website> Websites { get; set; } = new List<Website>();

        public class Website
        {
            public Guid IscWebsiteId { get; set; }

            public string Name { get; set; } = string.Empty;
        }
    }
}   
