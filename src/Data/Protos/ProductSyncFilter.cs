/*
 * Holds the filter used when requesting products to sync: a status that defaults to APPROVED and
 * an optional day. Both ways of setting the day keep the calendar date at midnight UTC. The whole
 * filter can be turned into a Base64Url string through a JSON serializer supplied by the caller.
 */
namespace Jalnotec.Pim.Data.Protos;

public class ProductSyncFilter : IRecordSyncFilter
{
    private DateTime? dateFilter;

    public string Status { get; set; } = "APPROVED";

    public DateTime? DateFilter
    {
        get => dateFilter;
        // Keeps the year, month and day and marks the value as UTC without converting it, so a
        // local afternoon time stays on its own calendar day.
        set =>
            dateFilter = value is not null
                ? new DateTime(
                    value.Value.Year,
                    value.Value.Month,
                    value.Value.Day,
                    0,
                    0,
                    0,
                    DateTimeKind.Utc)
                : null;
    }

    public void SetDateFilterFromString(string dateString)
    {
        // Null, empty input or the literal text "null" leaves the current filter unchanged, and so
        // does text that does not match yyyy-MM-dd.
        if (dateString is not { Length: > 0 } or "null")
            return;

        if (!DateTime.TryParseExact(
                dateString,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal,
                out var dateFilterTyped))
            return;

        // Writes the field directly, bypassing the setter. A non-UTC result is rebuilt at midnight
        // UTC from its own date.
        dateFilter = dateFilterTyped.Kind == DateTimeKind.Utc
            ? dateFilterTyped
            : new DateTime(dateFilterTyped.Year, dateFilterTyped.Month, dateFilterTyped.Day, 0, 0, 0, DateTimeKind.Utc);
    }

    public string GetObjectAsUrlEncodedString(Func<object, string> jsonSerializer)
    {
        return CommonExtensions.Base64UrlEncoder.Encode(jsonSerializer(this));
    }
}
