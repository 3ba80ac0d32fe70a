/*
 * Describes one database column derived from a property. It checks the property's attributes, maps
 * its CLR type to a DbFieldType, and fills a DbColumnConfig with table, name, key and
 * auto-increment flags. A formatter passed in later turns the column into type and constraint text
 * for table definitions. Columns can also be built from expressions, which are parsed down to a
 * property first.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public class DbColumn
    {
        public DbColumnConfig Config { get; } = new DbColumnConfig();
        public PropertyInfo PropInfo { get; private set; } = null;
        public DbColumnAttribute DbAttr { get; private set; } = null;
        public bool IsValid {get; private set; } = false;

        public DbColumn(PropertyInfo prop_info, Expression expr = null)
        {
            if (prop_info == null)
                throw new ArgumentNullException("prop_info");
            LoadProperty(prop_info, expr);
        }

        public static explicit operator DbColumnConfig(DbColumn ci)
        {
            return ci.Config;
        }

        /// <summary>
        /// The formatter resolves the whole column literal from this column, so the text depends on
        /// its Config and attribute.
        /// </summary>
        public string ColumnAccessLiteral(IQueryFormatProvider vsq)
        {
            return vsq.ResolveTypeName(this);
        }

        public string ColumnConstraintLiteral(IQueryFormatProvider vsq)
        {
            string re = ColumnAccessLiteral(vsq);
            // Attribute constraint text comes first, then a key constraint; the vendor foreign-key
            // constraint is added only for non-key columns.
            if (DbAttr?.Constraint != null)
                re += " " + DbAttr.Constraint;

            if (Config.Key)
                re += " " + vsq.KeyConstraintLiteral(this);
            else if (DbAttr?.UseVendorFKConstraint == true)
                re += " " + vsq.ForeignKeyConstraintLiteral(this);

            return re;
        }

        public override string ToString()
        {
            return $"[{Config.Table}].[{Config.Name}]";
        }

        public void ApplyCast(string cast)
        {
            Config.Cast = cast;
        }

        /// <summary>
        /// Replaces t with the underlying type in place and returns true, so int? becomes int; a
        /// non-nullable type is left as is and the method returns false.
        /// </summary>
        public static bool MaybeUnwrapNullable(ref Type t)
        {
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                t = t.GetGenericArguments()[0];
                return true;
            }

            return false;
        }

        private void LoadProperty(PropertyInfo prop_info, Expression expr = null)
        {
            PropInfo = prop_info;
            // A property with no attributes of any kind returns here, leaving IsValid false and
            // Config at its defaults.
            if (PropInfo.CustomAttributes.Any() == false) // no attributes at all
                return;
            DbAttr = prop_info.GetPropAttr<DbColumnAttribute>();
            if (DbAttr == null)
            {
                // Without [DbColumn], a column is accepted only when an expression is given and
                // the property has no declaring type or is declared on the generic DatabaseTable
                // type itself. Its name then comes from compiling and running that expression,
                // which must yield a string.
                if (expr == null || (PropInfo.DeclaringType != null && PropInfo.DeclaringType.Name != $"{nameof(DatabaseTable)}`1"))
                    throw new InvalidOperationException("Property does not have [DbColumn] attribute");

                Config.Name = (string)Expression.Lambda(expr).Compile().DynamicInvoke();
            }
            else
            {
                var t = PropInfo.PropertyType;
                MaybeUnwrapNullable(ref t);

                // Passing this check does not guarantee a mapping: char and byte are primitive yet
                // reach the NotImplementedException below, and object also passes because it is
                // assignable from string.
                CheckSupportedType(t);

                if (t == typeof(short) || t == typeof(ushort))
                    Config.DataType = DbFieldType.SmallInteger;
                else if (t == typeof(int) || t == typeof(uint))
                    Config.DataType = DbFieldType.Integer;
                else if (t == typeof(long) || t == typeof(ulong))
                    Config.DataType = DbFieldType.BigInteger;
                else if (t == typeof(string))
                    Config.DataType = DbFieldType.Text;
                else if (t == typeof(bool))
                    Config.DataType = DbFieldType.Bool;
                else if (t == typeof(Guid))
                    Config.DataType = DbFieldType.Uuid;
                else if (t == typeof(DateTime))
                    Config.DataType = DbFieldType.Timestamp;
                else if (t == typeof(byte[]))
                    Config.DataType = DbFieldType.ByteChunk;
                else if (t == typeof(float))
                    Config.DataType = DbFieldType.Float;
                else if (t == typeof(double))
                    Config.DataType = DbFieldType.Double;
                else
                    throw new NotImplementedException("Automatic data type detection failed");

                // The table name comes from the first generic argument of the declaring type's
                // base, so a property on Foo : DatabaseTable<Foo> takes its table from Foo.
                if (PropInfo.DeclaringType?.BaseType != null)
                    Config.Table = _g.TrimTypeName(PropInfo.DeclaringType.BaseType.GenericTypeArguments[0]);
                // PropertyInfo.ToString gives 'type name', for example 'Int32 Id', so the last
                // space-separated part is the property name 'Id'.
                Config.Name = PropInfo.ToString().Split(' ').Last();
                Config.Key = PropInfo.HasKeyAttr();
                Config.AutoIncrement = DbAttr.AutoIncrement;
            }

            // Reached only after one of the branches above has set a name.
            IsValid = true;
        }

        public static void CheckSupportedType(Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            // IsAssignableFrom is tested from the parameter's side: string, DateTime and Guid
            // pass, and so does any type they can be assigned to.
            if (type.IsPrimitive || type.IsAssignableFrom(typeof(string)) || type == typeof(byte[])
                || type.IsAssignableFrom(typeof(DateTime)) || type.IsAssignableFrom(typeof(Guid)))
                return;
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Only the lambda body is used; its parameters are ignored.
        /// </summary>
        public static DbColumn CreateFor(LambdaExpression expr)
        {
            return CreateForFieldExpression(expr.Body);
        }

        public static DbColumn CreateForFieldExpression(Expression expr)
        {
            // Throws when parsing yields no column.
            Expr.ParseColumnExpr(expr, out DbColumn ci, out PropertyInfo pi);
            if (ci == null)
                throw new InvalidOperationException("Could not create ColumnInfo for expression");
            return ci;
        }
    }
}
