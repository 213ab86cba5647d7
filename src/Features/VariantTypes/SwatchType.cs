/*
 * Swatch kinds stored in one byte: none, color or image.
 */
namespace Jalnotec.Pim.Features.VariantTypes
{
	public enum SwatchType : byte
	{
		None = 0,

		Color = 1,

		Image = 2
	}
}
