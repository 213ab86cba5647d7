/*
 * Request body listing category tree audit entries to publish.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;
    using System.Collections.Generic;
    
    public class PublishCategoryTreeAuditsRequest
    {
        public List<CategoryTreeAudit> CategoryTreeAudits { get; set; } = new List<CategoryTreeAudit>();

        /// <summary>
        /// Each entry pairs a timestamp with an integer sequence number.
        /// </summary>
        public class CategoryTreeAudit
        {
            public DateTimeOffset CreatedOn { get; set; }

            public int CreatedOnSequence { get; set; }
        }
    }
}
