/*
 * Runs SQL scripts embedded in this assembly against a given connection, reading each named
 * resource as UTF-8 text and executing the scripts one by one in the order passed.
 */
using Microsoft.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.FileStorage
{
	internal class EmbeddedResourceProvider
	{
		/// <summary>
		/// Resource paths relative to the assembly name, which GetSqlFromAssembly prepends.
		/// </summary>
		internal static class SqlResources
		{
			private const string Sql = "Sql";
			public const string CreateProductLookupTable = Sql + ".CreatePimProductLookup.sql";
			public const string CreateIdMappingTable = Sql + ".CreatePimIdToCommerceIdAndCustomTable.sql";
		}

		/// <summary>
		/// The connection must already be open, and an empty list runs nothing.
		/// </summary>
		public virtual void ExecuteSqlResources(SqlConnection connection, params string[] resources)
		{
			foreach (var resource in resources)
			{
				using var sqlStatement = new SqlCommand(GetSqlFromAssembly(typeof(EmbeddedResourceProvider), resource), connection);
				sqlStatement.ExecuteNonQuery();
			}
		}

		private static string GetSqlFromAssembly(System.Type typeInAssembly, string resourceName)
		{
			var assembly = typeInAssembly.Assembly;
			// The manifest name is the assembly name joined by a dot to the resource path, e.g.
			// "Jalnotec.Pim.Connector.B2BCommerce" + "Sql.CreatePimProductLookup.sql".
			var sqlFile = string.Join(".", assembly.GetName().Name, resourceName);
			var stream = assembly.GetManifestResourceStream(sqlFile);
			// A name matching no embedded resource gives empty text rather than an exception.
			if (stream == null)
			{
				return string.Empty;
			}

			using var reader = new StreamReader(stream, Encoding.UTF8);
			var result = reader.ReadToEnd();
			stream.Dispose();
			return result;

		}
	}
}
