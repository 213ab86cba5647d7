/*
 * Declares a dependency that reads an integration job's refresh settings into a
 * RefreshJobParameters value.
 */
using System;
using System.Threading;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities;
using static Jalnotec.Pim.Connector.B2BCommerce.Interfaces.IJalnotecPimRefreshParameterProvider;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

public interface IJalnotecPimRefreshParameterProvider : IDependency
{
	RefreshJobParameters GetParameters(IntegrationJob integrationJob, CancellationToken cancellationToken);

	/// <summary>
	/// This is a mutable struct, so every assignment copies it, and setting a property on a copy
	/// leaves the original unchanged.
	/// </summary>
	public struct RefreshJobParameters

	{
		internal const string ApprovedStatus = "APPROVED";

		public string Environment { get; set; }

		public string Status { get; set; }

		public string EarliestPublishedDate { get; set; }

		public int PageSize { get; set; }

		public CancellationToken CancellationToken { get; set; }

		/// <summary>
		/// Compares Status with ApprovedStatus through EqualsIgnoreCase.
		/// </summary>
		public bool IsApprovedStatus() => ApprovedStatus.EqualsIgnoreCase(Status);
	}
}
