/*
 * Reads text resources embedded in an assembly as UTF-8 strings. SqlResources holds the relative
 * names of the SQL scripts.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Jalnotec.Pim.Connector.B2BCommerce.FileStorage;

public class EmbeddedResourceProvider : IEmbeddedResourceProvider
{
    public EmbeddedResourceProvider()
    {
    }

    public string GetSqlFromAssembly(Type assemblyWithType, string resourceName)
    {
        var assembly = assemblyWithType.Assembly;
        // The manifest name is the assembly's simple name joined with the relative name by a dot.
        // For example, assembly "A" and "Sql.CreatePimProductLookup.sql" give
        // "A.Sql.CreatePimProductLookup.sql".
        var loadingResourceName = string.Join(".", assembly.GetName().Name, resourceName);
        var resourceStream = assembly.GetManifestResourceStream(loadingResourceName);

        if (resourceStream is null)
        {
            // A resource that does not exist comes back as an empty string rather than an
            // exception.
            return string.Empty;
        }

        using (var reader = new StreamReader(resourceStream, Encoding.UTF8))
        {
            var scriptString = reader.ReadToEnd();

            resourceStream.Dispose();

            return scriptString;
        }
    }

    public static class SqlResources
    {
        /// <summary>
        /// Folders in an embedded resource name are separated by dots, so "Sql" is the folder
        /// prefix for these scripts.
        /// </summary>
        private const string Sql = "Sql";
        public static readonly string CreateProductLookupTable = $"{Sql}.CreatePimProductLookup.sql";
        public static readonly string CreateIdMappingTable = $"{Sql}.CreatePimIdToCommerceIdMappingTable.sql";
    }
}
