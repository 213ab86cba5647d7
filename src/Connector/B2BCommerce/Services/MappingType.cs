/*
 * Lists kinds of ID mapping, and Any, declared first, is the default value.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services;

public enum MappingType
{
	Any,

	VariantType,

	Product,

	Property,

	Category
}
