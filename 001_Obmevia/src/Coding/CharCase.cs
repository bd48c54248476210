/*
 * Letter case choice; Lower is the zero value and so the default.
 */
namespace Obmevia.Coding
{
	public enum CharCase
	{
		Lower,
		Upper,
	}
}
