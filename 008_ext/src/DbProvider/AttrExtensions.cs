/*
 * Declares a property attribute that carries column settings, plus reflection helpers that look up
 * one attribute of a given type on a property. HasAttr, HasKeyAttr and HasDbColumnAttr all go
 * through GetPropAttr to GetMemberAttr, so they share its rules: null when the attribute is
 * absent, and an exception when it appears more than once.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel.DataAnnotations;

namespace DbProvider
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Property)]
    public class DbColumnAttribute : Attribute
    {
        public string Constraint { get; set; }

        public bool AutoIncrement { get; set; }
        public bool NotNull { get; set; }
        public bool Deprecated { get; set; }


        public string FKName { get; set; }
        public bool UseVendorFKConstraint { get; set; }
    }

    public static class AttrExtensions
    {
        public static bool HasAttr<T>(this PropertyInfo prop) where T : Attribute
        {
            return prop.GetPropAttr<T>() != null;
        }

        public static bool HasKeyAttr(this PropertyInfo prop)
        {
            return HasAttr<KeyAttribute>(prop);
        }

        public static bool HasDbColumnAttr(PropertyInfo prop)
        {
            return HasAttr<DbColumnAttribute>(prop);
        }

        public static TAttr GetPropAttr<TAttr>(this PropertyInfo prop) where TAttr : Attribute
        {
            return GetMemberAttr<TAttr>(prop);
        }

        /// <summary>
        /// Passing false for inherit means only attributes declared directly on this member are
        /// considered.
        /// </summary>
        static TAttr GetMemberAttr<TAttr>(MemberInfo memb) where TAttr : Attribute
        {
            // Returns early when the member has no custom attributes of any kind, so the typed
            // lookup is skipped.
            if (!memb.CustomAttributes.Any()) return null;
            TAttr result = null;

            var attrs = memb.GetCustomAttributes(typeof(TAttr), false) as TAttr[];
            if (attrs != null && attrs.Length > 0)
            {
                if (attrs.Length == 1)
                    result = attrs[0];
                else
                {
                    // Two or more instances of the same attribute type cannot be resolved to one
                    // result, so the lookup fails instead of picking one.
                    throw new InvalidOperationException();
                }
            }
            return result;
        }
    }
}
