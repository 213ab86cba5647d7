/*
 * Reads and writes the pimProductLookup table, which pairs PIM product ids with product names.
 * Reads and row writes use the current application connection string. Table setup runs SQL loaded
 * from an embedded resource over the admin connection string instead. EnsurePimProductLookUpTable
 * is the call that runs that setup SQL.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using Jalnotec.Core.Interfaces.Providers;
using Jalnotec.Core.Providers;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.FileStorage;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Services;

namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
    public class PimDataLookUp : IDataPimProductLookUp
    {
        private readonly IEmbeddedResourceProvider embeddedResourceProvider;
        private IJobLogger jobLogger = VoidJobLogger.Default;

        public PimDataLookUp(EmbeddedResourceProvider embeddedResourceProvider)
        {
            this.embeddedResourceProvider = embeddedResourceProvider;
        }

        /// <summary>
        /// Returns every column and row of the table in the DataSet's first table, which the
        /// adapter names "Table" by default.
        /// </summary>
        public DataSet GetProductLookupDictionary()
        {
            string SQL = "SELECT * FROM pimProductLookup";
            using (var connection = new SqlConnection(ConnectionStringProvider.Current.ConnectionString))
            {
                var dataSet = new DataSet();
                connection.Open();
                var adapter = new SqlDataAdapter(SQL, connection);
                adapter.Fill(dataSet);
                return dataSet;
            }
        }

        public void SaveProductLookup(List<ProductLookup> productLookups)
        {
            // An empty list returns without opening a connection; a null list throws on Count.
            if (productLookups.Count > 0)
            {
                using (var connection = new SqlConnection(ConnectionStringProvider.Current.ConnectionString))
                {
                    var cmd = new SqlCommand {CommandType = CommandType.Text, Connection = connection};
                    connection.Open();
                    // Each item runs as its own statement with no surrounding transaction, so an
                    // exception stops the loop with the earlier rows already saved.
                    foreach (var productLookup in productLookups)
                    {
                        // IsNewMapping picks INSERT or UPDATE for each item; an UPDATE that
                        // matches no pimProductId changes nothing and raises no error.
                        if (productLookup.IsNewMapping)
                            cmd.CommandText =
                                "INSERT INTO pimProductLookup  (pimProductId, ProductName) VALUES (@pimProductId, @productName); ";
                        else
                            cmd.CommandText =
                                "Update pimProductLookup Set   ProductName = @productName WHERE pimProductId = @pimProductId; ";

                        // Null values become empty strings, so each parameter carries a value when
                        // the statement runs.
                        cmd.Parameters.AddWithValue("@pimProductId", (object) productLookup.PimProductId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@productName", productLookup.ProductName ?? string.Empty);
                        cmd.ExecuteNonQuery();
                        // Clearing is required because the next iteration adds parameters with the
                        // same names again.
                        cmd.Parameters.Clear();
                    }

                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Runs one statement over the admin connection string and returns the affected-row count,
        /// which EnsurePimProductLookUpTable discards.
        /// </summary>
        private int ExecuteAdminSqlCommand(string SQL)
        {
            using (var cn = new SqlConnection(PrivateConnectionStringProvider.Current.AdminConnectionString))
            {
                cn.Open();
                SqlCommand cmd = cn.CreateCommand();
                cmd.CommandText = SQL;
                return cmd.ExecuteNonQuery();
            }
        }

        public void EnsurePimProductLookUpTable()
        {
            // always ensure that the table is there
            string sql = embeddedResourceProvider.GetSqlFromAssembly(typeof(EmbeddedResourceProvider), EmbeddedResourceProvider.SqlResources.CreateProductLookupTable);
            ExecuteAdminSqlCommand(sql);
        }
    }
}
