namespace Jalnotec.Pim.Data;

/// <summary>
/// A filter for syncing records that can be passed along as a base64url encoded string
/// </summary>
public interface IRecordSyncFilter
{
    /// <summary>
    /// The JSON is encoded as base64url with no padding, so it fits in a query string.
    /// </summary>
    string GetObjectAsUrlEncodedString(Func<object, string> jsonSerializer) => CommonExtensions.Base64UrlEncoder.Encode(jsonSerializer(this));
}
