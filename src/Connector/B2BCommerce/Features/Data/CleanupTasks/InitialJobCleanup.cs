/*
 * Migrates stored PIM connector job definitions inside one transaction. It loads every job
 * definition whose post processor contains "JalnotecPim", together with its parameters, and gives
 * the configured integration connection to those lacking one. Refresh and publish jobs are then
 * rewritten to their current type, description and parameter set. A parameter is added only when
 * no parameter of that name exists, so repeated runs add no duplicates. Everything is saved and
 * committed together; any exception is logged, rolled back and reported as false.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Common.Logging;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.Enums;
using Microsoft.EntityFrameworkCore;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data.CleanupTasks
{
	internal sealed class InitialJobCleanup : ICleanupTask, ISingletonLifetime
	{
		public DataActions Action =>  DataActions.InitializeJobCleanup;

		public uint SortOrder => 0;

		public async Task<bool> Execute(UnitOfWorkHelper unitOfWorkHelper, CancellationToken cancellationToken)
		{
			var transaction = unitOfWorkHelper.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);

			try
			{
				var unitOfWork = unitOfWorkHelper.UnitOfWork;

				// Matches every post processor whose name contains "JalnotecPim", so both refresh
				// and publish jobs come back here.
				var jobDefinitions = unitOfWork.GetRepository<JobDefinition>().GetTable().Include(o => o.JobDefinitionParameters).Where(o => o.PostProcessor.Contains("JalnotecPim"));
				var jobConnectionId = Guid.Empty;

				var jobConnectionSetting = await unitOfWork.GetRepository<SystemSetting>().GetTableAsNoTracking()
					.FirstOrDefaultAsync(o => o.Name == "IntegrationConnector_JalnotecPimIntegrationConnectionId",
						cancellationToken);

				if (jobConnectionSetting is not null)
				{
					// Guid.Parse throws on a malformed setting value, which lands in the catch and
					// rolls back the whole cleanup.
					jobConnectionId = Guid.Parse(jobConnectionSetting.Value);
				}

				foreach (var jobDefinition in jobDefinitions)
				{
					// Without the setting, jobConnectionId stays Guid.Empty and nothing is
					// assigned; a connection already set is never overwritten.
					if (jobConnectionId != Guid.Empty)
					{
						if (!jobDefinition.IntegrationConnectionId.HasValue)
						{
							jobDefinition.IntegrationConnectionId = jobConnectionId;
						}
					}

					// Exact match, so other names that merely contain "JalnotecPim" receive only
					// the connection assignment.
					switch (jobDefinition.PostProcessor)
					{
						case "JalnotecPimRefresh":
						{
							HandleRefreshChanges(jobDefinition);
							break;
						}

						case "JalnotecPimPublish":
						{
							HandlePublishJobChanges(jobDefinition);
							break;
						}
					}
				}

				// Save runs before the commit so the pending edits and new parameters are written
				// within the transaction.
				unitOfWork.Save();
				await transaction.CommitTransaction(cancellationToken);
				return true;
			}
			catch (Exception ex)
			{
				this.For().Error(ex);
				// The rollback undoes partial changes; the method then falls through to return
				// false.
				await transaction.RollbackTransaction(cancellationToken);
			}

			return false;
		}

		/// <summary>
		/// Returns early if any parameter already has this name, compared ignoring case, so the
		/// parameter is added only once.
		/// </summary>
		private static void AddDisableDataDeletesParameter(JobDefinition jobDefinition)
		{
			if (jobDefinition.JobDefinitionParameters.Any(o => o.Name.EqualsIgnoreCase("DisableDataDeletes")))
			{
				return;
			}

			jobDefinition.JobDefinitionParameters.Add(new JobDefinitionParameter
			{
				Name = "DisableDataDeletes",
				DefaultValue = "false",
				Prompt = "Disable deletion of data?",
				ValueType = "Boolean",
				Sequence = 10
			});
		}

		private static void AddFeaturePreviewParameter(JobDefinition jobDefinition)
		{
			if (jobDefinition.JobDefinitionParameters.Any(o => o.Name.EqualsIgnoreCase("FeaturePreview")))
			{
				return;
			}

			jobDefinition.JobDefinitionParameters.Add(new JobDefinitionParameter
			{
				Name = "FeaturePreview",
				DefaultValue = "false",
				Prompt = "Preview features in beta",
				ValueType = "Boolean",
				Sequence = 100,
			});
		}

		private static void HandlePublishJobChanges(JobDefinition jobDefinition)
		{
			// JobType is stored as the enum member's name string.
			jobDefinition.JobType = JobDefinitionType.DataOut.ToString();
			AddDisableDataDeletesParameter(jobDefinition);
			jobDefinition.PostProcessor = "JalnotecPimPublish";
			jobDefinition.Description = "This job is used for pulling approved products and associated catalog information for publishing from PIM.";
		}

		private static void HandleRefreshChanges(JobDefinition jobDefinition)
		{
			const int oldParameterCount = 1;
			// A refresh job with at most one parameter counts as the old layout and is converted
			// into a publish job. For example, a job with 0 or 1 parameters becomes a DataOut
			// "JalnotecPimPublish" job. A job with 2 stays a refresh job and gains FeaturePreview
			// and DisableDataDeletes if missing.
			if (jobDefinition.JobDefinitionParameters.Count <= oldParameterCount)
			{
				HandlePublishJobChanges(jobDefinition);
				return;
			}

			AddFeaturePreviewParameter(jobDefinition);
			AddDisableDataDeletesParameter(jobDefinition);
			jobDefinition.PostProcessor = "JalnotecPimRefresh";
			jobDefinition.Description = "This job is intended for non publishing environments and is used for pulling products matching the job status and lookbackdays to create or update catalog information.";
		}
	}
}
