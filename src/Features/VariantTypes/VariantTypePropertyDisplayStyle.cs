/*
 * Display styles for variant properties, stored in one byte, each with a Display name for labels;
 * Dropdown is the zero default.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalnotec.Pim.Features.VariantTypes
{
	public enum VariantTypePropertyDisplayStyle : byte
	{
		[Display(Name = "Dropdown")]
		Dropdown = 0,

		[Display(Name = "Button")]
		Button = 1,

		[Display(Name = "Swatch Grid")]
		SwatchGrid = 2,

		[Display(Name = "Swatch Dropdown")]
		SwatchDropdown = 3,

		[Display(Name = "Swatch List")]
		SwatchList = 4
	}
}
