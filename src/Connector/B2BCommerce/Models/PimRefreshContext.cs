/*
 * Holds the datasets for one PIM refresh and keeps two case-insensitive lookups from product
 * number to id in step with them. Assigning CurrentDataset rebuilds one lookup from that dataset's
 * "Product" table. Assigning PimDataSet rebuilds the stored lookup from its first table. The
 * dictionaries therefore change only through those two setters, and Dispose releases whichever two
 * DataSets are held at that moment.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;

    using Jalnotec.Pim.Connector.B2BCommerce.Extensions;
    using Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;

    internal sealed class PimRefreshContext : IDisposable
    {
        private DataSet currentDataSet = new DataSet();
        private DataSet productLookupData = new DataSet();
        /// <summary>
        /// Keys compare ignoring case, so "ABC-1" and "abc-1" share one entry, and a later row
        /// overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<string, Guid> storedPimProductIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Guid> productIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This returns the live dictionary, so a caller holding it sees the contents change when
        /// CurrentDataset is assigned again.
        /// </summary>
        public IReadOnlyDictionary<string, Guid> CurrentProductIdsByProductNumber
        {
            get => this.productIds;
        }

        public IReadOnlyDictionary<string, Guid> StoredPimProductIdsByProductNumber
        {
            get => this.storedPimProductIds;
        }

        public DataSet CurrentDataset
        {
            get => this.currentDataSet;
            // The field is assigned before the lookup is rebuilt. If a row fails validation, the
            // new DataSet stays in place while the dictionary holds only the rows read before the
            // failure.
            set
            {
                this.currentDataSet = value;
                this.PopulatePimProductIdsFromSyncDataset();
            }
        }

        public DataSet PimDataSet
        {
            get => this.productLookupData;
            set
            {
                this.productLookupData = value;
                this.PopulateStoredPimProductIds();
            }
        }

        public DataContext JobContext { get; set; } = DataContext.Default;

        private void PopulateStoredPimProductIds()
        {
            // Clearing first means a null DataSet, or one with no tables, leaves the lookup empty
            // rather than stale.
            this.storedPimProductIds.Clear();
            if (this.productLookupData == null || this.productLookupData.Tables.Count == 0)
            {
                return;
            }

            // Only the first table is read, by position, using its productName and pimProductId
            // columns.
            var productTable = this.productLookupData.Tables[0];
            if (productTable == null)
            {
                return;
            }

            foreach (DataRow row in productTable.Rows)
            {
                var productName = row.ParseColumnValue<string>("productName");
                var pimProductId = row.ParseColumnValue<Guid>("pimProductId");
                // An empty name or a Guid.Empty id aborts the whole rebuild with
                // InvalidDataException instead of skipping the row.
                if (string.IsNullOrEmpty(productName) || pimProductId == Guid.Empty)
                {
                    throw new InvalidDataException("Product Number or PIM ID is Empty");
                }

                this.storedPimProductIds[productName] = pimProductId;
            }
        }

        private void PopulatePimProductIdsFromSyncDataset()
        {
            this.productIds.Clear();
            if (this.currentDataSet == null || this.currentDataSet.Tables.Count == 0)
            {
                return;
            }

            // The table is found by name. If it is missing, the lookup stays empty, and its
            // columns are ProductNumber and Id rather than the stored lookup's column names.
            var productTable = this.currentDataSet.Tables["Product"];
            if (productTable == null)
            {
                return;
            }

            foreach (DataRow row in productTable.Rows)
            {
                var productNumber = row.ParseColumnValue<string>("ProductNumber");
                var pimProductId = row.ParseColumnValue<Guid>("Id");
                if (string.IsNullOrEmpty(productNumber) || pimProductId == Guid.Empty)
                {
                    throw new InvalidDataException("Product Number or PIM ID is Empty");
                }

                this.productIds[productNumber] = pimProductId;
            }
        }

        /// <summary>
        /// Both DataSets are released, including the empty ones created at construction if they
        /// were never replaced.
        /// </summary>
        public void Dispose()
        {
            this.currentDataSet?.Dispose();
            this.productLookupData?.Dispose();
        }
    }
}
