/*
 * Reflection helpers that read attributes from properties. One core lookup finds at most one
 * attribute of the requested type declared directly on the member. The other methods build on it
 * to test for key or database-column markers, or to fetch Hint metadata in three ways: required,
 * defaulted, or wrapped together with its property in a HintView.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using DbProvider;

namespace LPRService
{
	public  static class AttrExtensions
	{
		public static TAttr GetPropAttr<TAttr>(this PropertyInfo prop)
			where TAttr : Attribute
		{
			return GetMemberAttr<TAttr>(prop);
		}

		private static TAttr GetMemberAttr<TAttr>(MemberInfo memb)
			where TAttr : Attribute
		{
			var attr = default(TAttr);

			// Inherited attributes are ignored. Finding none returns null, and finding more than
			// one of the same type throws InvalidOperationException instead of picking one.
			var attrs = memb.GetCustomAttributes(typeof(TAttr), false) as TAttr[];
			if (attrs != null && attrs.Length > 0)
			{
				if (attrs.Length == 1)
					attr = attrs[0];
				else
					throw new InvalidOperationException();
			}

			return attr;
		}

		public static bool HasAttr<T>(PropertyInfo prop) where T : Attribute
		{
			return GetPropAttr<T>(prop) != null;
		}

		public static bool HasKeyAttr(PropertyInfo prop)
		{
			return HasAttr<KeyAttribute>(prop);
		}

		public static bool HasDbColumnAttr(PropertyInfo prop)
		{
			return HasAttr<DbColumnAttribute>(prop);
		}

		private static HintAttribute MaybeHintAttr(this PropertyInfo prop)
		{
			return GetPropAttr<HintAttribute>(prop);
		}
		
		public static HintAttribute HintAttr(this PropertyInfo prop)
		{
			var hint = MaybeHintAttr(prop);
			// Callers that need hint metadata fail here when it is missing. HintAttrOrDefault is
			// the lenient path and returns a fresh default instance instead.
			if (hint == null)
				throw new InvalidOperationException("Property should be decorated with Hint attribute");
			return hint;
		}

		public static HintAttribute HintAttrOrDefault(this PropertyInfo prop)
		{
			return MaybeHintAttr(prop) ?? new HintAttribute();
		}

		public static HintView HintView(this PropertyInfo prop)
		{
			// Goes through HintAttr, so a property without a Hint attribute throws here too.
			return new HintView(HintAttr(prop), prop);
		}
	}
}
