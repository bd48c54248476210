/*
 * Attribute that carries a title string for any kind of code element, at most one per element;
 * AnnotationManager reads it.
 */
using System;

namespace Obmevia.Annotations
{
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	public class TitleAttribute : Attribute
	{
		public TitleAttribute(string title)
		{
			_title = title;
		}

		private readonly string _title;

		public string Title => _title;
	}
}
