/*
 * Request body listing category tree property audit entries to publish.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;
    using System.Collections.Generic;

    public class PublishCategoryTreePropertyAuditsRequest
    {
        public List<CategoryTreePropertyAudit> CategoryTreePropertyAudits { get; set; } = new List<CategoryTreePropertyAudit>();

        /// <summary>
        /// Each entry pairs a timestamp with an integer sequence number.
        /// </summary>
        public class CategoryTreePropertyAudit
        {
            public DateTimeOffset CreatedOn { get; set; }

            public int CreatedOnSequence { get; set; }
        }
    }
}
