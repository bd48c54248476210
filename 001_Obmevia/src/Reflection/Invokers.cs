/*
 * Delegates for late-bound calls on a target object; params lets callers pass arguments either
 * inline or as an array.
 */
namespace Obmevia.Reflection
{
	public delegate object CommonFunc(object target, params object[] arguments);

	public delegate void CommonAction(object target, params object[] arguments);
}
