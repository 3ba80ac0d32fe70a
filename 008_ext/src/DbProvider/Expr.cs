using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    /// <summary>
    /// Turns lambda expressions into a sequence of columns and values fed to an ExprProcessor,
    /// together with a comparison operator for binary forms.
    /// </summary>
    public static class Expr
    {
        private static readonly ReadOnlyDictionary<ExpressionType, string> _opcodes;

        private const int ListExpr = 1;
        private const int NewExpr = 2;
        private const int BinExpr = 3;

        /// <summary>
        /// aux type conversions may be added properly by compiler by using some additional calls
        /// UnaryExpression is getting ugly to parse in such a case
        /// </summary>
        private static Expression MaybeUnwrapConvert(Expression expr)
        {
            // Only Convert nodes are stripped, recursively, so (object)(long)x.Id becomes x.Id.
            // ConvertChecked is left in place.
            if (expr.NodeType != ExpressionType.Convert)
                return expr;

            UnaryExpression uex;
            if ((uex = expr as UnaryExpression) != null)
                return MaybeUnwrapConvert(uex.Operand);

            return expr;
        }

        /// <summary>
        /// Checks for database table column reference
        /// and fills respective arguments on success
        /// </summary>
        /// <param name="expr">expression to check</param>
        /// <param name="ci">returned database column meta info instance reference</param>
        /// <param name="prop">returned property info reference</param>
        public static void ParseColumnExpr(Expression expr, out DbColumn ci, out PropertyInfo prop)
        {
            // Both outputs are reset so every early return leaves them null. prop can still be set
            // while ci stays null, and ProcessExprElem relies on that for the anonymous-type case.
            ci = null; prop = null;

            var e = MaybeUnwrapConvert(expr);

            // special case: methods as pseudo columns: val(), inc(), ...
            var cast = string.Empty;
            var mce = e as MethodCallExpression;
            // Marker calls are recognised by method name alone. Any other static call that has
            // arguments is treated as its first argument, with no cast applied.
            if (mce != null && mce.Method.IsStatic && mce.Arguments.Count > 0)
            {
                if (mce.Method.Name == "text")
                    cast = "::text";
                else if (mce.Method.Name == "inc")
                    cast = " + 1";
                else if (mce.Method.Name == "upper" || mce.Method.Name == "lower")
                    cast = mce.Method.Name.ToUpperInvariant() + "({0})";
                else if(mce.Method.Name == "val")
                    return; // values processed separately
                // The marker methods take object, so their argument usually arrives boxed in a
                // Convert, which is stripped here.
                e = MaybeUnwrapConvert(mce.Arguments[0]);
            }

            // this LINQ-generated expression further contains property/method implementation details

            MemberExpression member;
            if ((member = e as MemberExpression) == null)
                return;

            if ((prop = member.Member as PropertyInfo) == null)
                return;

            // must be anchored to the parameter (or to the table itself, as in KeyExpression: () => XxxId)
            if (!(member.Expression is ParameterExpression) && !(member.Expression is ConstantExpression))
                return;

            // property marked with DbColumnAttribute
            var t = typeof (DatabaseTable);
            // For class X : DatabaseTable<X>, BaseType is the constructed DatabaseTable`1, which
            // the name test catches. Deeper subclasses pass through IsSubclassOf. Properties of
            // other types qualify only if they carry DbColumnAttribute.
            var base_type = prop.DeclaringType?.BaseType;
            if (!(base_type?.IsSubclassOf(t) == true || base_type?.Name == "DatabaseTable`1")
                && !prop.HasAttr<DbColumnAttribute>())
                return;
                
                ci = new DbColumn(prop);

            // The cast is applied only to valid columns; an invalid one leaves ci null.
            if (ci.IsValid)
            {
                ci.ApplyCast(cast);
                return;
            }

            ci = null;
        }

        public static PSql ParseEx<TProc>(LambdaExpression expr, PSql p) where TProc: ExprProcessor
        {
            // TProc needs a public parameterless constructor.
            var proc = Activator.CreateInstance<TProc>();
            return ParseEx(expr, proc, p);
        }

        public static PSql ParseEx(LambdaExpression expr, ExprProcessor proc, PSql p = null)
        {
            int levels;
            ReadOnlyCollection<ElementInit> initializers;
            // Unsupported expression shapes throw InvalidOperationException here, before anything
            // reaches the processor.
            var exprtype = CheckValidExpr(expr, out levels, out initializers);

            switch (exprtype)
            {
                // ListInitExression case, when not initializer-driven, cannot be handled currently due to opcodes issue:
                // var pq = pq.Where(x=>new {val(x.Id), x.N, x.Name, x.IntDate, inc(x.Record)}.On(x => (```x.Id == x.id```)));

                // array of expression items being processed as OR chain
                // Example 1: var pq = pq.Where(x=>new {x.Name, x.Value}.In(new {"aa", "xx", "cc"}, StringComparer.OrdinalIgnoreCase)),
                // Example 2: var pq = pq.Where(x=>new {x.N, val(x.Record)}.In(new int[,] { {1, 13}, {32, 33}, {19, 20} }, _cultinfo));
                case ListExpr: // ListInitExpression case
                    foreach (var item in initializers)
                    {
                        // Every initializer must have the same number of arguments as the first
                        // one, which was checked to be 1 or 2.
                        if (item.Arguments.Count != levels)
                            throw new InvalidOperationException("Inconsistent initializer args");

                        ProcessExpr(item.Arguments.Select(MaybeUnwrapConvert), proc);
                    }
                    break;


                // Examples: var pq = pq.Where(x=>new {x.Name, x.Value}.On(new {"aa", "bb"})), var pq = pq.Where(x=>new {x.N, x.Values}.On(new {40, "aa"})),
                // var pq = pq.Where(x=>new {x.N, val(x.Record)}.On(new {40, 9}))
                case NewExpr: // NewExpression case
                    // Anonymous-type constructor arguments are passed on without unwrapping
                    // Convert, so a boxed argument here is rejected by ProcessExprElem.
                    var args = ((expr.Body as NewExpression)?.Arguments);
                    ProcessExpr(args, proc);
                    break;

                // BinaryExpression case: var pq = pq.Where(x=>(x.Name == "aa"))
                case BinExpr:
                // The operator is set before the operands are added. Only the six comparisons in
                // _opcodes are supported; && and || throw.
                var be = MaybeUnwrapConvert(expr.Body) as BinaryExpression;
                if (be != null && _opcodes.ContainsKey(be.NodeType))
                    proc.SetOp(_opcodes[be.NodeType]);
                    else throw new InvalidOperationException("Unsupported binary expression");
                    ProcessExpr(new[] {MaybeUnwrapConvert(be.Left), MaybeUnwrapConvert(be.Right)}, proc);
                break;
            }

            // With no PSql, the processor is still filled but nothing is appended, and the method
            // returns null.
            if (p == null)
                return null;

            return proc.Append(p);
        }

        private static void ProcessExpr(System.Collections.Generic.IEnumerable<Expression> items, ExprProcessor proc)
        {
            if (items == null)
                throw new InvalidOperationException();

            foreach (var item in items)
                ProcessExprElem(item, proc);
        }

        private static void ProcessExprElem(Expression expr, ExprProcessor proc)
        {
            // Callers strip Convert nodes before this point, so one that is still present means a
            // boxed item the code does not handle.
            if (expr.NodeType == ExpressionType.Convert ||
                expr.NodeType == ExpressionType.ConvertChecked)
                throw new InvalidOperationException("Unboxed expression is expected");

            DbColumn ci;
            PropertyInfo pi;
            // Items are tried in this order: table column, anonymous-type member, constant, and
            // finally evaluation. Evaluation compiles a parameterless lambda, so captured
            // variables are read at that moment, and an item that still refers to the lambda
            // parameter fails to compile.
            ParseColumnExpr(expr, out ci, out pi);

            // table column is what we explicitly expect
            if (ci != null)
            {
                proc.Add((DbColumnConfig)ci);
                return;
            }

            // alternatively, this can be anonymous type reference, in case of table column matching, e.g.
            // var pq = pq.Query(x=>new{x.IntDate}.On(new{D = DateTime.Now, y = 2}))
            if (pi?.DeclaringType != null &&
                pi.DeclaringType.Namespace == null && // declared in no particular compilation unit
                pi.DeclaringType.Name.StartsWith("<>") &&
                pi.DeclaringType.Name.Contains("AnonymousType"))
            {
                // Anonymous types are recognised by their generated type name. CheckAnonExpr needs
                // a member of a member, so for t.Users.Name the table is "Users" and the column is
                // "Name". Anything else falls through.
                var cfg = CheckAnonExpr(expr);
                if (cfg != null)
                {
                    proc.Add(cfg);
                    return;
                }
            }

            // strings will get automatically converted using literals, everything else must be casted this way:
            // var pq = pq.Query(x=>new{x.Name, x.N}.On(new{"aa", (object)40}))
            ConstantExpression cex;
            if ((cex = expr as ConstantExpression) != null)
            {
                // yes, lame but works ;)
                var s = cex.Value as string;
                // Strings become SqlLiteral and are rendered inline between quotes. Other
                // constants are added as plain values and later bound as parameters.
                object o = (s != null) ? new SqlLiteral(s) : cex.Value;
                proc.Add(o);
                return;
            }

            // in other cases, by attempt to compile/invoke complex expression,
            // variable terminals will be substituted (i.e. fields)
            proc.Add(Expression.Lambda(expr).Compile().DynamicInvoke());
        }

        private static int CheckValidExpr(LambdaExpression expr, out int levels,
            out ReadOnlyCollection<ElementInit> initializers)
        {
            int eptype;

            ListInitExpression lie;
            if ((lie = expr.Body as ListInitExpression) != null)
            {
                // Only the first initializer's argument count is checked here; ParseEx checks the
                // rest.
                if (lie.Initializers.Count < 1)
                    throw new InvalidOperationException("Bad initializer args");

                int n;
                if ((n = lie.Initializers[0].Arguments.Count) != 1 && n != 2)
                    throw new InvalidOperationException("Bad initializer args");

                levels = n;
                initializers = lie.Initializers;
                eptype = ListExpr;
            }
            else
            {
                NewExpression ne;
                if ((ne = expr.Body as NewExpression) != null)
                {
                    if (ne.Arguments.Count < 1)
                        throw new InvalidOperationException("Bad newexpr args");

                    levels = 1;
                    initializers = null;
                    eptype = NewExpr;
                }
                else
                {
                    // A bool comparison returned as object arrives wrapped in a Convert, so the
                    // body is unwrapped before the test.
                    if (MaybeUnwrapConvert(expr.Body) is BinaryExpression)
                    {
                        levels = 1;
                        initializers = null;
                        eptype = BinExpr;
                    }
                    else
                        throw new InvalidOperationException("Malformed or unsupported expression");
                }
            }

            return eptype;
        }

        /// <summary>
        /// special case when lambda expression is a string constant
        /// </summary>
        public static string CheckConstLambdaExpr(LambdaExpression expr)
        {
            return CheckConstExpr(expr.Body);
        }

        private static string CheckConstExpr(Expression expr)
        {
            ConstantExpression cex;
            if ((cex = expr as ConstantExpression) != null)
            {
                if (cex.Type == typeof (string))
                {
                    var s = (string) cex.Value;
                    // Single quotes in the constant are turned into double quotes. A non-string
                    // constant yields null.
                    return s.SQ();
                }
            }

            return null;
        }

        /// <summary>
        /// check for anonymously-typed column reference
        /// </summary>
        private static DbColumnConfig CheckAnonExpr(Expression expr)
        {
            MemberExpression column_member;
            if ((column_member = expr as MemberExpression) == null)
                return null;

            MemberExpression table_member;
            if ((table_member = column_member.Expression as MemberExpression) == null)
                return null;

            // The table comes from the outer member's name and the column from the inner one, and
            // no cast is applied.
            return new DbColumnConfig {Table = table_member.Member.Name, Name = column_member.Member.Name};
        }

        // in order to proceed compilation of expressions above
        public static object text(this object whatever)
        {
            // The marker methods return their argument unchanged, so expressions compile and
            // evaluate to the plain value. ParseColumnExpr detects them by name only, so renaming
            // one stops its detection.
            return whatever;
        }
        public static object inc(this object whatever)
        {
            return whatever;
        }
        public static object upper(this object whatever)
        {
            return whatever;
        }
        public static object lower(this object whatever)
        {
            return whatever;
        }
        public static object val(this object whatever)
        {
            return whatever;
        }

        static Expr()
        {
            // Only these six node types are accepted for binary expressions.
            var d = new RoDictionaryLiteral<ExpressionType, string>
            {
                {ExpressionType.Equal, "="},
                {ExpressionType.NotEqual, "<>"},
                {ExpressionType.LessThan, "<"},
                {ExpressionType.LessThanOrEqual, "<="},
                {ExpressionType.GreaterThan, ">"},
                {ExpressionType.GreaterThanOrEqual, ">="}
            };

            _opcodes = d.Value;
        }
    }

    /// <summary>
    /// Base for consumers of parsed expressions. A new instance starts on the Left side, expecting
    /// a Column atom, with the "=" operator.
    /// </summary>
    public abstract class ExprProcessor : EnumInitializer
    {
        protected readonly System.Collections.Generic.List<object> _left, _right;
        protected Side _side;
        protected Atom _atom;
        protected string _op;

        protected enum Side
        {
            Left = 1,
            Right = 2
        }

        protected enum Atom
        {
            Column = 1,
            Value = 2
        }

        protected void ToggleSide()
        {
            _side = (_side == Side.Left ? Side.Right : Side.Left);
        }

        protected void ToggleAtom()
        {
            _atom = ((_atom == Atom.Column) ? Atom.Value : Atom.Column);
        }

        protected object[] Left
        {
            get { return _left.ToArray(); }
        }

        protected object[] Right
        {
            get { return _right.ToArray(); }
        }

        protected abstract void AddImpl(object o, Atom atom);
        public abstract PSql Append(PSql p);

        protected ExprProcessor()
        {
            _left = new System.Collections.Generic.List<object>();
            _right = new System.Collections.Generic.List<object>();
            _side = Side.Left;
            _atom = Atom.Column;
            _op = "=";
        }

        public void Add(DbColumn cd)
        {
            Add(cd.Config);
        }

        public void Add(DbColumnConfig cd)
        {
            AddImpl(cd, Atom.Column);
        }

        /// <summary>
        /// Arguments whose compile-time type is object always land here and are tagged Value, even
        /// when they hold a DbColumnConfig at run time.
        /// </summary>
        public void Add(dynamic o)
        {
            // o can be a table column, whose shortname will be matched later by SqlBuilder
            // otherwise it must be some literal value or SqlLiteral
            AddImpl(o, Atom.Value);
        }

        /// <summary>
        /// applies comparision operator for matching
        /// </summary>
        public void SetOp(string op)
        {
            _op = op;
        }

        protected virtual string Format(object[] left, object[] right, bool parens = false)
        {
            var ls = _g.J(left, ", ");
            var rs = _g.J(right, ", ");
            var l = parens ? "(" : "";
            var r = parens ? ")" : "";
            // Placeholders 3 and 4 carry the optional parentheses, which wrap each side
            // separately.
            return _g.W("{3}{0}{4} {1} {3}{2}{4}", ls, _op, rs, l, r);
        }

        public enum ColumnFormat
        {
            Basic = 0, Name = 1, FullName = 2
        }

        /// <summary>
        /// Returns null for anything that is neither a column nor a SqlLiteral, so the caller binds
        /// it as a parameter. A ColumnFormat outside the switch also yields null.
        /// </summary>
        private static string CheckColumn(object o, PSql p, ColumnFormat cf = ColumnFormat.Name)
        {
            DbColumnConfig dc;
            if ((dc = o as DbColumnConfig) != null)
            {
                switch(cf)
                {
                    case ColumnFormat.Basic: return dc.Name;
                    case ColumnFormat.Name: return dc.ColName;
                    case ColumnFormat.FullName: return dc.FullName;
                }
            }
            else if (o is SqlLiteral)
            {
                // The literal's text is placed between quotes without any escaping here.
                return _g.W("'{0}'", o);
            }

            return null;
        }

        protected string ColumnOrBoundParameter(PSql p, dynamic col_or_val, ColumnFormat cf = ColumnFormat.Name)
        {
            // Null is written as the keyword NULL rather than bound as a parameter.
            if (col_or_val == null)
                return "NULL";

            // table column?
            string colname;
            if ((colname = CheckColumn(col_or_val, p, cf)) != null)
                return colname;

            // or custom type?
            return p.BindParameter(col_or_val);
        }
    }
}
