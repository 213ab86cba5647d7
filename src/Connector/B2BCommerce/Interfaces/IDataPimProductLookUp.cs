/*
 * Contract for reading the product lookup table as a DataSet, saving new or changed lookup rows,
 * and making sure that table exists.
 */
using System.Collections.Generic;
using System.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.Connector.B2BCommerce.Services;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces
{
    public interface IDataPimProductLookUp : IDependency
    {
        DataSet GetProductLookupDictionary();
        void SaveProductLookup(List<ProductLookup> productLookups);

        void EnsurePimProductLookUpTable();
    }
}
