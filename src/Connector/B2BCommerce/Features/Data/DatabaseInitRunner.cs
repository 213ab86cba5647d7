/*
 * Runs the connector's two schema scripts, then its cleanup tasks in ascending SortOrder. A saved
 * data action marks a task as done, so that task is skipped on later runs. A task that returns
 * false is not saved and runs again on the next Initialize.
 */
using System.Collections.Generic;
using System.Linq;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data.CleanupTasks;
using Jalnotec.Pim.Connector.B2BCommerce.Features.FileStorage;
using Microsoft.Data.SqlClient;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    /// <summary>
    /// First step of every job: creates the connector's tables and table types on the admin
    /// connection, then runs each cleanup task whose data action is not yet recorded, and records
    /// it once it succeeded.
    /// </summary>
    internal class DatabaseInitRunner
    {
        private readonly IPrivateConnectionStringProvider privateConnectionStringProvider;
        private readonly EmbeddedResourceProvider embeddedResourceProvider;
        private readonly IDataAccess dataAccess;
        private readonly IUnitOfWorkFactory unitOfWorkFactory;
        /// <summary>
        /// With no cleanup tasks registered, the loop does nothing and only the schema scripts run.
        /// </summary>
        private readonly IEnumerable<ICleanupTask> cleanupTasks;

        public DatabaseInitRunner(IPrivateConnectionStringProvider privateConnectionStringProvider, EmbeddedResourceProvider embeddedResourceProvider, IDataAccess dataAccess, IUnitOfWorkFactory unitOfWorkFactory, IEnumerable<ICleanupTask> cleanupTasks)
        {
            this.privateConnectionStringProvider = privateConnectionStringProvider;
            this.embeddedResourceProvider = embeddedResourceProvider;
            this.dataAccess = dataAccess;
            this.unitOfWorkFactory = unitOfWorkFactory;
            this.cleanupTasks = cleanupTasks;
        }

        public virtual void Initialize()
        {
            // The connection is disposed before any cleanup task starts, so the tasks work only
            // through their own unit of work.
            using (var connection = new SqlConnection(this.privateConnectionStringProvider.AdminConnectionString))
            {
                connection.Open();
                this.embeddedResourceProvider.ExecuteSqlResources(connection, EmbeddedResourceProvider.SqlResources.CreateProductLookupTable, EmbeddedResourceProvider.SqlResources.CreateIdMappingTable);
            }

            // Tasks with equal SortOrder keep the order they were supplied in, because OrderBy is
            // stable.
            foreach (var cleanupTask in this.cleanupTasks.OrderBy(o => o.SortOrder))
            {
                if (this.dataAccess.CheckForDataAction(cleanupTask.Action))
                {
                    continue;
                }

                // Each task gets a fresh unit of work, not one shared with other tasks.
                var unitOfWorkHelper = new UnitOfWorkHelper(this.unitOfWorkFactory.GetUnitOfWork());
                // The task is waited on synchronously. An exception ends Initialize and leaves the
                // later tasks unrun and unrecorded.
                if (cleanupTask.Execute(unitOfWorkHelper).GetAwaiter().GetResult())
                {
                    // Only the text of Action is stored, and Context stays null.
                    this.dataAccess.SaveDataAction(new DataAction { ActionName = cleanupTask.Action.ToString() });
                }
            }
        }
    }
}
