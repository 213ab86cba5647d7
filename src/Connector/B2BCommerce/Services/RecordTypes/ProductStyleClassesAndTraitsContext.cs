/*
 * Bundles the loaded data set, the refresh entity manager and the job context as one value.
 * JobContext starts as the Default instance, not null, unless a caller sets it.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services.RecordTypes
{
    using System.Data;

    using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
    using Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;

    internal record ProductStyleClassesAndTraitsContext
    {
        public DataSet Data { get; set; }

        public IJalnotecPimRefreshEntityManager JalnotecPimRefreshEntityManager { get; set; }

        public JobContextPostprocessorJalnotecPimRefresh JobContext { get; set; } = JobContextPostprocessorJalnotecPimRefresh.Default;
    }
}
