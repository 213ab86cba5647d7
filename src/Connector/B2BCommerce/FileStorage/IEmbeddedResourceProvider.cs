/*
 * Declares a way to read SQL text from an assembly's embedded resource.
 */
using System;

namespace Jalnotec.Pim.Connector.B2BCommerce.FileStorage;

public interface IEmbeddedResourceProvider
{
	string GetSqlFromAssembly(Type assemblyWithType, string resourceName);
}
