/*
 * Links a PIM category taxonomy to a website by id.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;

    public class PimCategoryWebsite
    {
        public Guid WebsiteId { get; set; }
    }
}
