/*
 * Reads and writes two connector tables, pimProductLookup and pimIdToCommerceId. The Ensure
 * methods run table-creation scripts loaded from embedded resources over a separate admin
 * connection string, so they must run before the read and save methods touch those tables. Reads
 * go through GetDbData into a DataSet. Saves build one text batch of semicolon-terminated
 * statements and send it in a single ExecuteSqlCommand call. Each call opens and disposes its own
 * connection, so no connection is held between calls.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Microsoft.Data.SqlClient;
    using System.Text;

    using Jalnotec.Core.Interfaces.Dependency;
    using Jalnotec.Core.Interfaces.Providers;
    using Jalnotec.Core.Providers;
    using Jalnotec.Pim.Connector.B2BCommerce.Extensions;
    using Jalnotec.Pim.Connector.B2BCommerce.FileStorage;
    using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

    public class PimDbDataAccess : IPimDbDataAccess, IDependency
    {
        private readonly IEmbeddedResourceProvider embeddedResourceProvider;
        /// <summary>
        /// Both connection strings are read once from the static providers when the instance is
        /// created. Later changes in the providers are not seen by this instance.
        /// </summary>
        private readonly string connectionString = ConnectionStringProvider.Current.ConnectionString;
        private readonly string dbCreationConnectionString = PrivateConnectionStringProvider.Current.AdminConnectionString;

        public PimDbDataAccess(EmbeddedResourceProvider embeddedResourceProvider)
        {
            this.embeddedResourceProvider = embeddedResourceProvider;
        }

        public void EnsurePimProductLookUpTableExists()
        {
             var query = this.embeddedResourceProvider.GetSqlFromAssembly(
                typeof(EmbeddedResourceProvider),
                EmbeddedResourceProvider.SqlResources.CreateProductLookupTable);

             this.ExecuteAdminSqlCommand(query);
        }

        public void EnsurePimIdMappingTableExists()
        {
            var query = this.embeddedResourceProvider.GetSqlFromAssembly(
                typeof(EmbeddedResourceProvider),
                EmbeddedResourceProvider.SqlResources.CreateIdMappingTable);

            this.ExecuteAdminSqlCommand(query);
        }

        public DataSet GetProductLookupDictionary()
        {
            // Returns the whole table as a DataSet whose first table holds the rows.
            return GetDbData("SELECT * FROM pimProductLookup");
        }

        public IReadOnlyDictionary<Guid, IdMapping> GetIdMappingsForType(MappingType mappingType)
        {
            // MappingType.Any means no filter. Any other value filters on its enum name as text,
            // so a value named X produces WHERE mappingType = 'X'.
            var query = mappingType == MappingType.Any
                ? "SELECT * FROM pimIdToCommerceId"
                : $"SELECT * FROM pimIdToCommerceId WHERE mappingType = '{mappingType}'";
            using var dataSet = GetDbData(query);
            var dataTable = dataSet.Tables[0];
            // The dictionary is keyed by PimId. If two rows share a PimId, the later row in the
            // result overwrites the earlier one.
            var dictionary = new Dictionary<Guid, IdMapping>(dataTable.Rows.Count);
            foreach (DataRow row in dataTable.Rows)
            {
                // A mappingType value that Enum.TryParse rejects becomes Any instead of failing
                // the whole read.
                if (!Enum.TryParse(row.ParseColumnValue("mappingType", MappingType.Any.ToString()), out MappingType parsedMappingType))
                {
                    parsedMappingType = MappingType.Any;
                }

                var idMapping = new IdMapping
                {
                    PimId = row.ParseColumnValue("pimId", Guid.Empty),
                    CommerceId = row.ParseColumnValue("commerceId", Guid.Empty),
                    MappingType = parsedMappingType
                };

                dictionary[idMapping.PimId] = idMapping;
            }

            return dictionary;
        }

        public void SaveIdMappings(ICollection<IdMapping> idMappings)
        {
            // An empty collection returns early, so no empty command is sent.
            if (idMappings.Count == 0)
            {
                return;
            }

            // This method issues only INSERT statements, one per mapping, all sent together as a
            // single batch.
            var updateLookupsSql = new StringBuilder();
            foreach (var idMapping in idMappings)
            {
                updateLookupsSql.AppendFormat(
                    "INSERT INTO pimIdToCommerceId (pimId, commerceId, mappingType) VALUES ('{0}','{1}','{2}'); ",
                    idMapping.PimId,
                    idMapping.CommerceId,
                    idMapping.MappingType.ToString());
            }

            ExecuteSqlCommand(updateLookupsSql.ToString());
        }

        public void SaveProductLookup(ICollection<ProductLookup> pimProductIdToProductNumbers)
        {
            if (pimProductIdToProductNumbers.Count == 0)
            {
                return;
            }

            var updateLookupsSql = new StringBuilder();
            foreach (var productIdToProductNumber in pimProductIdToProductNumbers)
            {
                // Single quotes are doubled so the name stays inside its SQL string literal; for
                // example, O'Brien becomes O''Brien. A null name is formatted as an empty string,
                // giving ''.
                var productName = productIdToProductNumber.ProductName?.Replace("'", "''");
                // IsNewMapping chooses between INSERT and UPDATE; an update for a missing row
                // changes nothing.
                if (productIdToProductNumber.IsNewMapping)
                {
                    updateLookupsSql.AppendFormat(
                        "INSERT INTO pimProductLookup (pimProductId, ProductName) VALUES ('{0}','{1}'); ",
                        productIdToProductNumber.PimProductId,
                        productName);
                }
                else
                {
                    updateLookupsSql.AppendFormat(
                        "UPDATE pimProductLookup SET ProductName = '{0}' WHERE pimProductId = '{1}'; ",
                        productName,
                        productIdToProductNumber.PimProductId);
                }
            }

            ExecuteSqlCommand(updateLookupsSql.ToString());
        }

        private DataSet GetDbData(string sql)
        {
            // The adapter fills the DataSet completely before the connection is disposed, so the
            // returned DataSet stays usable afterwards.
            using var connection = new SqlConnection(this.connectionString);
            var result = new DataSet();
            connection.Open();
            using var dataAdapter = new SqlDataAdapter(sql, connection);
            dataAdapter.Fill(result);
            return result;
        }

        private int ExecuteSqlCommand(string sql)
        {
            using var connection = new SqlConnection(this.connectionString);
            using var cmd = new SqlCommand(sql)
            {
                CommandType = CommandType.Text,
                Connection = connection
            };
            connection.Open();

            // Returns the total number of rows affected by all statements in the batch.
            var result = cmd.ExecuteNonQuery();

            cmd.Parameters.Clear();

            connection.Close();

            return result;
        }
        
        /// <summary>
        /// Runs the creation scripts on the admin connection string rather than the regular one,
        /// and returns ExecuteNonQuery's affected-row count.
        /// </summary>
        private int ExecuteAdminSqlCommand(string sql)
        {
            using var connection = new SqlConnection(this.dbCreationConnectionString);
            connection.Open();
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteNonQuery();
        }
    }
}
