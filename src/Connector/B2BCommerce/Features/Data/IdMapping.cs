using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlClient.Server;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    /// <summary>
    /// Links a PIM id to a commerce id. ComplexId is the website id for categories and empty
    /// otherwise.
    /// </summary>
    internal class IdMapping
    {
        public Guid PimId { get; set; }

        public Guid CommerceId { get; set; }

        public Guid ComplexId { get; set; }
    }

    /// <summary>
    /// Mappings of one type, sent as a table-valued parameter whose columns follow the
    /// pimIdToCommerceId table: pimId, commerceId, complexId, mappingType.
    /// </summary>
    internal class IdMappingCollection : List<IdMapping>, IEnumerable<SqlDataRecord>
    {
        private static readonly SqlMetaData[] MetaData =
        {
            new SqlMetaData("pimId", SqlDbType.UniqueIdentifier),
            new SqlMetaData("commerceId", SqlDbType.UniqueIdentifier),
            new SqlMetaData("complexId", SqlDbType.UniqueIdentifier),
            new SqlMetaData("mappingType", SqlDbType.NVarChar, 50),
        };

        public IdMappingType CollectionMappingType { get; set; }

        IEnumerator<SqlDataRecord> IEnumerable<SqlDataRecord>.GetEnumerator()
        {
            foreach (var mapping in this)
            {
                var record = new SqlDataRecord(MetaData);
                record.SetGuid(0, mapping.PimId);
                record.SetGuid(1, mapping.CommerceId);
                record.SetGuid(2, mapping.ComplexId);
                // Mapping types are stored by their enum member name.
                record.SetString(3, this.CollectionMappingType.ToString());
                yield return record;
            }
        }

        internal SqlParameter AsSqlParameter(string parameterName)
        {
            return new()
            {
                ParameterName = parameterName,
                SqlDbType = SqlDbType.Structured,
                Value = (IEnumerable<SqlDataRecord>)this,
                TypeName = "dbo.IdMappingList",
            };
        }
    }
}
