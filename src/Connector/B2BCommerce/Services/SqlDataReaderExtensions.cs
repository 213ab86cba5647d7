/*
 * Reads a string column and turns any exception from GetString, such as one raised by a NULL
 * value, into an empty string.
 */
using Microsoft.Data.SqlClient;

namespace Jalnotec.Pim.Connector.B2BCommerce.Services;

internal static class SqlDataReaderExtensions
{
    public static string GetStringValue(this SqlDataReader r, int column)
    {
        try
        {
            return r.GetString(column);
        }
        catch
        {
            return string.Empty;
        }
    }
}
