/*
 * Attribute that carries a description string for any kind of code element, at most one per
 * element; AnnotationManager reads it back.
 */
using System;

namespace Obmevia.Annotations
{
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	public class DescriptionAttribute : Attribute
	{
		public DescriptionAttribute(string description)
		{
			_description = description;
		}

		private readonly string _description;

		public string Description => _description;
	}
}
