/*
 * Request body listing property audit entries to publish.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;
    using System.Collections.Generic;

    public class PublishPropertyAuditsRequest
    {
        public List<PropertyAudit> PropertyAudits { get; set; } = new List<PropertyAudit>();

        /// <summary>
        /// Each entry pairs a timestamp with an integer sequence number.
        /// </summary>
        public class PropertyAudit
        {
            public DateTimeOffset CreatedOn { get; set; }

            public int CreatedOnSequence { get; set; }
        }
    }
}
