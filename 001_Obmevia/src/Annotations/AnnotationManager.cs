/*
 * Reads TitleAttribute and DescriptionAttribute text from types, members and enum values. Types
 * and members are queried through reflection with inherit set to true, and null comes back when no
 * attribute exists. Enum values go through the per-type EnumCache, which reads each member's
 * attributes only once. A value that is not a declared member of a [Flags] enum is split into
 * parts, each part is looked up again, and the non-null texts are joined.
 */
using Obmevia.Collections;
using Obmevia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obmevia.Annotations
{
	public static class AnnotationManager
	{
		public static string GetTitle(Type type)
		{
			var attr = type.GetTypeInfo().GetCustomAttributes(typeof(TitleAttribute), true).Cast<TitleAttribute>().FirstOrDefault();
			if (attr != null)
			{
				return attr.Title;
			}

			return null;
		}

		public static string GetTitle(MemberInfo member)
		{
			var attr = member.GetCustomAttributes(typeof(TitleAttribute), true).Cast<TitleAttribute>().FirstOrDefault();
			if (attr != null)
			{
				return attr.Title;
			}

			return null;
		}

		/// <summary>
		/// 自动按[Flags]拆分子项。
		/// </summary>
		public static string GetTitleForEnum<TEnum>(TEnum value)
			where TEnum : struct, Enum
		{
			// A declared member is answered from the cache alone, so a declared member without a
			// TitleAttribute yields null here and is never split.
			if (value.IsDefined())
			{
				return EnumCache<TEnum>.GetTitle(value);
			}

			if (EnumTraits<TEnum>.IsFlags)
			{
				// The zero value is removed so that a 0 part adds nothing. Example: with Read = 1
				// titled "R" and Write = 2 titled "W", an undeclared 3 that SplitFlags breaks into
				// Read and Write gives "R,W".
				var items = value.SplitFlags().Except(new[] { default(TEnum) }).Select(GetTitleForEnum).Where(x => x != null);
				return items.JoinAsString(",");
			}

			// Undeclared values of enums without [Flags] have no title.
			return null;
		}

		/// <summary>
		/// 自动按[Flags]拆分子项。
		/// </summary>
		public static string GetTitleForEnum<TEnum>(TEnum? value)
			where TEnum : struct, Enum
		{
			if (value != null)
			{
				return GetTitleForEnum(value.Value);
			}

			return null;
		}

		public static string GetDescirption(Type type)
		{
			var attr = type.GetTypeInfo().GetCustomAttributes(typeof(DescriptionAttribute), true).Cast<DescriptionAttribute>().FirstOrDefault();
			if (attr != null)
			{
				return attr.Description;
			}

			return null;
		}

		public static string GetDescription(MemberInfo member)
		{
			var attr = member.GetCustomAttributes(typeof(DescriptionAttribute), true).Cast<DescriptionAttribute>().FirstOrDefault();
			if (attr != null)
			{
				return attr.Description;
			}

			return null;
		}

		/// <summary>
		/// 自动按[Flags]拆分子项。
		/// </summary>
		public static string GetDescriptionForEnum<TEnum>(TEnum value)
			where TEnum : struct, Enum
		{
			if (value.IsDefined())
			{
				return EnumCache<TEnum>.GetDescription(value);
			}
			if (EnumTraits<TEnum>.IsFlags)
			{
				var items = value.SplitFlags().Except(new[] { default(TEnum) }).Select(GetDescriptionForEnum).Where(x => x != null);
				// Descriptions are joined with ";" where titles use ",".
				return items.JoinAsString(";");
			}

			return null;
		}

		/// <summary>
		/// 自动按[Flags]拆分子项。
		/// </summary>
		public static string GetDescriptionForEnum<TEnum>(TEnum? value)
			where TEnum : struct, Enum
		{
			if (value != null)
			{
				return GetDescriptionForEnum(value.Value);
			}

			return null;
		}

		/// <summary>
		/// The static constructor runs once per enum type T, so the attribute scan happens on first
		/// use and its results are shared by every later call.
		/// </summary>
		private static class EnumCache<T>
			where T : struct, Enum
		{
			static EnumCache()
			{
				// An enum's members are its public static literal fields.
				foreach (var field in typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public).Where(x => x.IsLiteral))
				{
					var value = EnumTraits<T>.FromName(field.Name, false);
					if (value != null)
					{
						var attr = field.GetCustomAttributes(typeof(DescriptionAttribute), true).Cast<DescriptionAttribute>().FirstOrDefault();
						// The dictionary is created only when the first attribute is found, so it
						// stays null for enums without any. If two members share a value, the
						// member scanned later overwrites the earlier text.
						if (attr != null)
						{
							(_descriptions ?? (_descriptions = new Dictionary<T, string>()))[value.Value] = attr.Description;
						}

						var titleAttr = field.GetCustomAttributes(typeof(TitleAttribute), true).Cast<TitleAttribute>().FirstOrDefault();
						if (titleAttr != null)
						{
							(_titles ?? (_titles = new Dictionary<T, string>()))[value.Value] = titleAttr.Title;
						}
					}
				}
			}

			private static readonly Dictionary<T, string> _titles;
			private static readonly Dictionary<T, string> _descriptions;

			public static string GetTitle(T value)
			{
				// A null dictionary means that no member of T had the attribute.
				if (_titles == null) return null;
				_titles.TryGetValue(value, out var title);
				return title;
			}

			public static string GetDescription(T value)
			{
				if (_descriptions == null) return null;
				_descriptions.TryGetValue(value, out var description);
				return description;
			}
		}
	}
}
