/*
 * Extension helpers over a content repository that create, compare and look up content revisions.
 * CreateContentRevision inserts the next numbered revision, EvaluateAgainst classifies incoming
 * HTML against an existing revision, and GetContentLatestRevisionsFor returns only the newest
 * revision per language, device type and persona for a set of content manager ids.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim
{
    using System;
    using System.Collections.Generic;

    using Jalnotec.Common.Providers;
    using Jalnotec.Core.Interfaces.Data;
    using Jalnotec.Core.Interfaces.Plugins;
    using Jalnotec.Data.Entities;
    using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;

    internal static class ContentManagerHelper
    {
        /// <summary>
        /// Every revision created here gets this device type. Device type is also one of the four
        /// columns the latest-revision query groups by.
        /// </summary>
        internal static readonly string DefaultDeviceType = DeviceTypeProvider.DeviceType.Desktop.ToString();

        internal static Content CreateContentRevision(this IRepository<Content> contentRepository, Guid languageId, Guid personaId, Guid contentManagerId, string html = null, int? currentRevision = null, DateTimeProvider? dateTimeProvider = null)
        {
            // One UTC timestamp is used for publish, submission and approval, so each new revision
            // is stamped as approved and published at the moment it is created.
            var now = (dateTimeProvider ?? DateTimeProvider.Current).Now.ToUniversalTime();
            var newRevision = contentRepository.Create();
            newRevision.Name = "New Revision";
            newRevision.CreatedBy = "PIM";
            newRevision.ModifiedBy = "PIM";
            newRevision.ContentManagerId = contentManagerId;
            newRevision.PublishToProductionOn = now;
            newRevision.SubmittedForApprovalOn = now;
            newRevision.ApprovedOn = now;
            newRevision.LanguageId = languageId;
            newRevision.PersonaId = personaId;
            newRevision.DeviceType = DefaultDeviceType;
            // A null html is stored as an empty string. EvaluateAgainst treats null and empty
            // alike as empty, but its equality test does not.
            newRevision.Html = html ?? string.Empty;
            // Passing currentRevision 3 gives revision 4, and passing null gives 1, so callers
            // pass the latest revision number, or nothing for the first revision.
            newRevision.Revision = currentRevision.HasValue ? currentRevision.Value + 1 : 1;
            contentRepository.Insert(newRevision);
            return newRevision;
        }

        internal static ContentEvaluationResult EvaluateAgainst(this Content latestRevision, string html)
        {
            var result = ContentEvaluationResult.None;

            // Null and the empty string both count as empty. The flags are combined with OR, so
            // several can be set at once.
            var hasNewHtml = html is not null && html.Length > 0;
            var hasCurrentRevisionHtml = latestRevision.Html is not null && latestRevision.Html.Length > 0;

            if (hasNewHtml is false && hasCurrentRevisionHtml is false)
            {
                result |= ContentEvaluationResult.BothEmpty;
            }

            if (hasNewHtml is false)
            {
                result |= ContentEvaluationResult.NewEmpty;
            }

            if (hasCurrentRevisionHtml is false)
            {
                result |= ContentEvaluationResult.CurrentEmpty;
            }

            // This is an ordinal comparison, so null and "" differ. For example, latest Html null
            // and html "" yields BothEmpty, NewEmpty, CurrentEmpty and NotEqual together. Exactly
            // one of Equal and NotEqual is always set.
            result |= latestRevision.Html == html
                ? ContentEvaluationResult.Equal
                : ContentEvaluationResult.NotEqual;

            return result;
        }

        internal static IEnumerable<Content> GetContentLatestRevisionsFor(
            this IRepository<Content> contentRepository,
            UnitOfWorkHelper unitOfWorkHelper,
            TableValueParameterFilter<Guid> contentManagerIds)
        {
           // The SQL predicate keeps an outer row t1 only when its revision equals the maximum
           // revision among rows that share its ContentManagerId, LanguageId, DeviceType and
           // PersonaId. If two rows tie at that maximum, both are returned.
           return unitOfWorkHelper.GetDataWithoutRelationships(
               contentRepository.GetTable(),
               contentManagerIds,
               nameof(Content.ContentManagerId),
               @"t1.revision = 
(
	SELECT MAX(revision) 
  	FROM content t2 
	WHERE t2.ContentManagerId = t1.ContentManagerId 
	AND t2.LanguageId = t1.LanguageId 
	AND t2.DeviceType = t1.DeviceType 
	AND t2.PersonaId = t1.PersonaId
)"
           );
        }
    }
}
