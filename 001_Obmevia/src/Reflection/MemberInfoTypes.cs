/*
 * Flag values that select instance members, static members or both; All is 3, with both bits set.
 */
using System;

namespace Obmevia.Reflection
{
	[Flags]
	public enum MemberInfoTypes
	{
		Instance = 1,
		Static = 2,
		All = Instance + Static
	}
}
