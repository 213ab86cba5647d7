/*
 * Holds the settings of a refresh job and decides whether its results may be published.
 */
using System;
using System.Threading;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

public sealed class RefreshJobParameters
{
    internal const string ApprovedStatus = "APPROVED";

    public string Environment { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string EarliestPublishedDate { get; set; } = string.Empty; // DateTime type will not allow for setting the NULL string for a query
    public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
    public int PageSize { get; set; }
    
    private bool isPublishIntegrationJob;
    /// <summary>
    /// The flag is write-only outside this class, and only CanPublish reads it.
    /// </summary>
    internal bool IsPublishIntegrationJob { set => this.isPublishIntegrationJob = value; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a publish integration job always passes; otherwise
    /// Status must pass EqualsIgnoreCase against APPROVED and EarliestPublishedDate must be the
    /// text null in any case.
    /// </summary>
    public bool CanPublish() => this.isPublishIntegrationJob || ApprovedStatus.EqualsIgnoreCase(this.Status) && this.EarliestPublishedDate.Equals("null", StringComparison.OrdinalIgnoreCase);
}
