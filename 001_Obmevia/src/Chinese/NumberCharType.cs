/*
 * Categories for characters met when reading numbers. None is the zero value, so
 * default(NumberCharType) is None.
 */
using System;

namespace Obmevia.Chinese
{
	public enum NumberCharType
	{
		None,
		Digit,
		Unit,
		UpperDigit,
		UpperUnit,
		ArabDigit,
		FullWidthDigit,
		ArabNegtive,
		FullWidthNegtive,
		ArabDot,
		Zero,
		Half,
		Double,
		Negtive,
		Dot,
	}
}
