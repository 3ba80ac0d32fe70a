using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

using NLog;

using Ralsavel.Internal.LibCommon;

namespace DbProvider
{
    public static class PSqlExtensionsGeneric
    {
        /// <summary>
        /// Used as the LIMIT and as the step between page offsets.
        /// </summary>
        private static readonly int _per_page = 20;

        /// <summary>
        /// Wraps the connective text so the AndOr helpers take only the And/Or values defined in
        /// Sql, not arbitrary strings.
        /// </summary>
        class SqlKeyword
        {
            public readonly string Text;

            public SqlKeyword(string text)
            {
                Text = text;
            }
        }

        class SqlOperator
        {
            public readonly string Text;

            public SqlOperator(string text)
            {
                Text = text;
            }
        }

        static class Sql
        {
            public static readonly SqlKeyword And = new SqlKeyword("AND");
            public static readonly SqlKeyword Or = new SqlKeyword("OR");
        }

        // it would be very nice to be able to create/use the DatabaseTable<T> object to properly
        //  format a query, but it would also need typing per SQL command in some cases

        public static PSql<T> From<T>(this PSql p) where T : DatabaseTable<T>
        {
            // Table names are double-quoted so the database keeps their exact case.
            p.Pieces.Add(_g.W("FROM \"{0}\"", DatabaseTable<T>.TableName));

            return p.To<T>();
        }

        public static PSql<T> Delete<T>(this PSql p) where T : DatabaseTable<T>
        {
            // Clears whatever was built so far before writing DELETE, so the statement always
            // starts fresh. From, by contrast, appends to the existing pieces.
            var psql_typed = p.To<T>(true);

            psql_typed.Pieces.Add(_g.W("DELETE FROM \"{0}\"", DatabaseTable<T>.TableName));

            return psql_typed;
        }

        public static PSql Sub(this PSql psql)
        {
            // Only the text pieces are copied into the wrapped query, so a source with bound
            // parameters would lose them. That case is rejected instead.
            if (psql.Parameters.Count > 0)
                throw new InvalidOperationException("PSql sub with parameters not supported");

            var rval = new PSql(null, false) { Pieces = { "(" } };
            rval.Pieces.AddRange(psql.Pieces);
            rval.Pieces.Add(")");

            // The source is flagged only after its pieces have been copied into the parenthesised
            // copy.
            psql.Flag();

            return rval;
        }

        public static PSql As(this PSql psql, string tmp_name)
        {
            // The alias is double-quoted like table names, so its case is kept.
            psql.Pieces.Add(_g.W("AS \"{0}\"", tmp_name));

            return psql;
        }

        // Convert PSql object to strongly-typed PSql<T> object.
        public static PSql<T> To<T>(this PSql value, bool clear = false) where T : DatabaseTable
        {
            return new PSql<T>(value, clear);
        }

        // Convert PSql object to strongly-typed PSql<T, V> join object.
        public static PSql<T, V> To<T, V>(this PSql value, bool clear = false) where T : DatabaseTable, new() where V : DatabaseTable
        {
            return new PSql<T, V>(value, clear);
        }

        public static PSql<T> Limit<T>(this PSql<T> p, long n) where T : DatabaseTable
        {
            // The cast selects the untyped Limit, and To<T> then re-wraps the result without
            // clearing its pieces.
            return ((PSql)p).Limit(n).To<T>();
        }

        public static PSql<T> Offset<T>(this PSql<T> p, long n) where T : DatabaseTable
        {
            return ((PSql)p).Offset(n).To<T>();
        }

        public static PSql<T> OrderBy<T>(this PSql<T> p, string column = null) where T : DatabaseTable<T>
        {
            // Without a column, the table's SubsetOrderColumn is used.
            return ((PSql)p).OrderBy(column ?? DatabaseTable<T>.SubsetOrderColumn).To<T>();
        }

        public static PSql<T> OrderBy<T>(this PSql<T> p, Expression<Func<T, object>> expr) where T : DatabaseTable<T>
        {
            return ((PSql)p).OrderBy(DatabaseTable<T>.ColumnInfoFor(expr)).To<T>();
        }

        public static PSql<T> OrderByDesc<T>(this PSql<T> p, string column = null) where T : DatabaseTable<T>
        {
            return ((PSql)p).OrderByDesc(column ?? DatabaseTable<T>.SubsetOrderColumn).To<T>();
        }

        public static PSql<T> OrderByDesc<T>(this PSql<T> p, Expression<Func<T, object>> expr) where T : DatabaseTable<T>
        {
            return ((PSql)p).OrderByDesc(DatabaseTable<T>.ColumnInfoFor(expr)).To<T>();
        }

        public static PSql<T> Returning<T>(this PSql<T> p, string column = null) where T : DatabaseTable<T>
        {
            // Without a column, the table's key column is returned.
            string c = column ?? DatabaseTable<T>.KeyName;
            return ((PSql)p).Returning(c).To<T>();
        }

        enum Join
        {
            Inner,
            Left,
            Right,
            Outer
        }

        public static PSql<T> InnerJoin<T>(this PSql p, Expression<Func<T, object>> expr) where T : DatabaseTable<T>
        {
            return p.JoinImpl<T>(Join.Inner, expr).To<T>();
        }

        public static PSql<T,V> InnerJoin<T,V>(this PSql p, Expression<Func<T,V,object>> expr) where T : DatabaseTable<T>, new() where V : DatabaseTable
        {
            return p.JoinImpl<T>(Join.Inner, expr).To<T,V>();
        }

        public static PSql<T,V> LeftJoin<T,V>(this PSql p, Expression<Func<T,V,object>> expr) where T : DatabaseTable<T>, new() where V : DatabaseTable
        {
            return p.JoinImpl<T>(Join.Left, expr).To<T,V>();
        }

        public static PSql<T,V> RightJoin<T,V>(this PSql p, Expression<Func<T,V,object>> expr) where T : DatabaseTable<T>, new() where V : DatabaseTable
        {
            return p.JoinImpl<T>(Join.Right, expr).To<T,V>();
        }

        static PSql JoinImpl<T>(this PSql p, Join j, LambdaExpression expr) where T : DatabaseTable<T>
        {
            // The join kind's enum name is upper-cased, e.g. Join.Left gives LEFT JOIN "table" ON.
            p.Pieces.Add(_g.W("{0} JOIN \"{1}\" ON", j.ToString().ToUpper(), DatabaseTable<T>.TableName));

            // The ON condition always uses "=" with full names, so columns are qualified by table
            // and the two sides of the join cannot be confused.
            Expr.ParseEx(expr, new Match("=", ExprProcessor.ColumnFormat.FullName), p);

            return p;
        }

        /// <summary>
        /// page 1 gives offset 0, and page 3 gives (3 - 1) * 20 = 40.
        /// </summary>
        static int GetOffset(int page)
        {
            return (page - 1) * _per_page;
        }

        public static PSql Page(this PSql p, int page)
        {
            // Page numbers below 1, including 0 and negatives, are treated as page 1, so the
            // offset is never negative.
            if (page < 1)
                page = 1;

            return p.Limit(_per_page).Offset(GetOffset(page));
        }

        public static PSql<T> Page<T>(this PSql<T> p, int page) where T : DatabaseTable
        {
            if (page < 1)
                page = 1;

            return p.Limit(_per_page).Offset(GetOffset(page));
        }

        public static PSql<T> PageOrdered<T>(this PSql<T> p, int page) where T : DatabaseTable<T>
        {
            // The ORDER BY is written before Page adds LIMIT and OFFSET, matching the order SQL
            // requires.
            return p.OrderByDesc().Page(page);
        }

        public static PSql<T> PageOrdered<T>(this PSql<T> p, Expression<Func<T, object>> expr, int page) where T : DatabaseTable<T>
        {
            return p.OrderByDesc(expr).Page(page);
        }

        public static PSql<T> Ordered<T>(this PSql<T> p, int page) where T : DatabaseTable<T>
        {
            return p.OrderByDesc();
        }

        // Base SELECT construction extension methods.

        // This is generally the entry point into the object for single-table queries, it will take the type provided
        //  and return the properly typed object, later methods will not have to be manually typed.
        public static PSql<T> Select<T>(this PSql psql) where T : DatabaseTable<T>
        {
            // The entry point for a plain select: it clears any earlier pieces, selects all
            // columns and reads from the table's own name.
            return Select<T>(psql.To<T>(true), x => "*", DatabaseTable<T>.TableName, false);
        }


        // this method will set what columns we query, constraining the returned "shape" of the object being generated
        public static PSql<T> Select<T>(this PSql psql, Expression<Func<T, object>> expr, string from = null, bool distinct = false)
            where T : DatabaseTable<T>
        {
            // Clears any earlier pieces before building the SELECT.
            return psql.To<T>(true).SelectImpl(expr, from, distinct);
        }

        public static PSql<T> Select<T>(this PSql<T> psql, Expression<Func<T, object>> expr, string from = null, bool distinct = false)
            where T : DatabaseTable<T>
        {
            return psql.SelectImpl(expr, from, distinct);
        }

        // from: null uses the table name, "" leaves out the FROM clause, "-" writes a bare FROM
        static PSql<T> SelectImpl<T>(this PSql<T> psql, LambdaExpression expr, string from = null, bool distinct = false, bool for_update = false)
            where T : DatabaseTable<T>
        {
            // Every call resets ForUpdate. The public Select overloads never pass true, so
            // selecting through them always leaves it false.
            psql.ForUpdate = for_update;

            if (from == null)
                from = DatabaseTable<T>.TableName;

            // null has already become the table name. "" writes no FROM at all, "-" writes a bare
            // FROM for the caller to complete, and any other value is written as a double-quoted
            // name.
            string from_clause = from == "" ? "" : from == "-" ? "FROM" : "FROM " + string.Format("\"{0}\"", from);

            // A lambda that yields a constant, such as x => "*", is written as-is after SELECT.
            // The distinct flag has no effect in that branch.
            string constant = Expr.CheckConstLambdaExpr(expr);

            if (constant != null)
            {
                psql.Pieces.Add(_g.W("SELECT {0}", constant));
            }
            else
            {
                // With distinct, the parsed columns become the DISTINCT ON list and every column
                // is then selected, e.g. SELECT DISTINCT ON ("t"."a") *.
                psql.Pieces.Add(distinct ? "SELECT DISTINCT ON (" : "SELECT");

                Expr.ParseEx(expr, new Columns(ExprProcessor.ColumnFormat.FullName), psql);

                if (distinct)
                    psql.Pieces.Add(") *");
            }

            if (!string.IsNullOrEmpty(from_clause))
                psql.Pieces.Add(from_clause);

            return psql;
        }


        // Note that this will handle providing the keyname if the you use the DbProvider because those expect to
        //  recieve the database created primary keys on insert.
        public static PSql<T> Insert<T>(this PSql psql, T instance, bool insert_keys = false, string postfix = "") where T : DatabaseTable<T>
        {
            return psql.To<T>(true).Insert<T>(instance, insert_keys, postfix);
        }

        public static PSql<T> Insert<T>(this PSql<T> psql, T instance, bool insert_keys = false, string postfix = "") where T : DatabaseTable<T>
        {
            // Key columns are left out unless insert_keys is set, so the database can generate
            // them.
            var cols = DatabaseTable<T>.GetColumns(!insert_keys);

            psql.Pieces.Add(_g.W("INSERT INTO \"{0}\"", DatabaseTable<T>.TableName));

            // The postfix goes right after the table name and before the column list. Null, empty
            // or whitespace-only values add nothing.
            if (!string.IsNullOrWhiteSpace(postfix))
                psql.Pieces.Add(postfix);

            var ins = new Insert();

            // Each column is followed by its value read from the instance, so Insert receives
            // name/value pairs in the same column order.
            foreach (var col in cols)
            {
                ins.Add(col);
                ins.Add(col.PropInfo.GetValue(instance));
            }

            ins.Append(psql);

            return psql;
        }

        // this method will provide the insertion function via a LambdaExpression for fields e.g. x => x.{InClass.LdId}
        private static PSql<T> Insert<T>(this PSql<T> psql, Expression<Func<T, object>> expr) where T : DatabaseTable<T>
        {
            psql.Pieces.Add(_g.W("INSERT INTO \"{0}\"", DatabaseTable<T>.TableName));
            var ins = new Insert();
            Expr.ParseEx(expr, ins, psql);
            return psql;
        }

        // this method will provide the necessary assignments via a LambdaExpression, e.g. x => new { ... }
        public static PSql<T> Update<T>(this PSql psql, Expression<Func<T, object>> expr) where T : DatabaseTable<T>
        {
            return psql.To<T>(true).Update<T>(expr);
        }

        public static PSql<T> Update<T>(this PSql<T> psql, Expression<Func<T, object>> expr) where T : DatabaseTable<T>
        {
            psql.Pieces.Add(_g.W("UPDATE \"{0}\" SET", DatabaseTable<T>.TableName));
            var upd = new Update();
            Expr.ParseEx(expr, upd, psql);
            return psql;
        }


        // WHERE construction methods.
        #region "Conditionals"

        // There are three varieties of Xxxxxx condition. AndXxxxxx, OrXxxxxx, Xxxxxx, For example:
        //     string sql = PSql.Select().Where<Device>(x => x.ENABLED = true).AndWhere<Device>(x => x.MODIFIED >= yesterday)
        //support for single class field


        //  As takes a single parameter which will be automatically prefixed by <code>=</code> for an <i>equality</i> match or
        //  can be offset by adding a arithmetic operator and a space <code>=>&nbsp;{0}</code><br />
        //  The The normal for shaping the query will be to use WHERE first and then AND WHERE or OR WHERE after that.
        //  In cases where the mix of AND and OR WHERE is in use wrap the previous clause in parenthesis using OpenClause and CloseClause.<br />

        public static PSql<T> AndWhere<T>(this PSql psql, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            AndOrWhereImpl(psql, expr, Sql.And);
            // Converting without clearing keeps the condition just written.
            return psql.To<T>();
        }

        public static PSql<T> AndWhere<T>(this PSql<T> psql, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            AndOrWhereImpl(psql, expr, Sql.And);
            return psql;
        }

        //as above but with an explicit operator, e.g. IN
        public static PSql<T> AndWhere<T>(this PSql psql, String op, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            AndOrWhereImpl(psql, expr, Sql.And, op);
            return psql.To<T>();
        }

        //as above but with an explicit operator, e.g. IN
        public static PSql<T> AndWhere<T>(this PSql<T> psql, String op, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            AndOrWhereImpl(psql, expr, Sql.And, op);
            return psql;
        }

        //as above but requiring column format and operator
        public static PSql<T> AndWhere<T>(this PSql<T> psql, String op, ExprProcessor.ColumnFormat cf, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            AndOrWhereImpl(psql, expr, Sql.And, op, cf);
            return psql;
        }


        // support for join class fields
        public static PSql<T, V> AndWhere<T, V>(this PSql<T, V> psql, Expression<Func<T, V, object>> expr)
            where T : DatabaseTable, new()
            where V : DatabaseTable
        {
            AndOrWhereImpl(psql, expr, Sql.And, "=", ExprProcessor.ColumnFormat.FullName);
            return psql;
        }

        public static PSql<T, V> AndWhere<T, V>(this PSql<T, V> psql, String op, Expression<Func<T, V, object>> expr)
            where T : DatabaseTable, new()
            where V : DatabaseTable
        {
            AndOrWhereImpl(psql, expr, Sql.And, op, ExprProcessor.ColumnFormat.FullName);
            return psql;
        }

        public static PSql<T> OrWhere<T>(this PSql<T> psql, String op, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            AndOrWhereImpl(psql, expr, Sql.Or, op);
            return psql;
        }

        public static PSql<T> OrWhere<T>(this PSql<T> psql, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            AndOrWhereImpl(psql, expr, Sql.Or);
            return psql;
        }


        // this WHERE variant will be the first at the topmost level of the clause/query
        public static PSql<T> Where<T>(this PSql psql, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            // Always writes WHERE, so a second condition must go through AndWhere or OrWhere, not
            // another Where.
            WhereImpl(psql, true, expr);
            return psql.To<T>();
        }

        public static PSql<T> Where<T>(this PSql<T> psql, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            WhereImpl(psql, true, expr);
            return psql;
        }

        public static PSql<T> Where<T>(this PSql<T> psql, String op, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            WhereImpl(psql, true, expr, op);
            return psql;
        }

        public static PSql<T, V> Where<T, V>(this PSql<T, V> psql, Expression<Func<T, V, object>> expr)
            where T : DatabaseTable, new()
            where V : DatabaseTable
        {
            // Join variants qualify columns with their table name, since both tables may have
            // columns of the same name.
            WhereImpl(psql, true, expr, "=", ExprProcessor.ColumnFormat.FullName);
            return psql;
        }

        // this WHERE variant will be the first at the topmost level of the clause/query
        public static PSql<T, V> Where<T, V>(this PSql<T, V> psql, String op, Expression<Func<T, V, object>> expr)
            where T : DatabaseTable, new()
            where V : DatabaseTable
        {
            WhereImpl(psql, true, expr, op, ExprProcessor.ColumnFormat.FullName);
            return psql;
        }

        // now the reduced functionality INNER/LEFT/OUTER OnWhere classes

        public static PSql<T> And<T>(this PSql<T> psql, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            // Writes only the connective, never WHERE, so it must follow an existing condition
            // such as a join's ON clause.
            AndOrImpl(psql, expr, Sql.And);
            return psql;
        }
        public static PSql<T> And<T>(this PSql<T> psql, string op, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            AndOrImpl(psql, expr, Sql.And, op);
            return psql;
        }
        public static PSql<T, V> And<T, V>(this PSql<T, V> psql, Expression<Func<T, V, object>> expr)
            where T : DatabaseTable, new() where V : DatabaseTable
        {
            AndOrImpl(psql, expr, Sql.And, "=", ExprProcessor.ColumnFormat.FullName);
            return psql;
        }
        public static PSql<T, V> And<T, V>(this PSql<T, V> psql, string op, Expression<Func<T, V, object>> expr)
            where T : DatabaseTable, new() where V : DatabaseTable
        {
            AndOrImpl(psql, expr, Sql.And, op, ExprProcessor.ColumnFormat.FullName);
            return psql;
        }


        public static PSql<T> Or<T>(this PSql<T> psql, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            AndOrImpl(psql, expr, Sql.Or);
            return psql;
        }
        public static PSql<T> Or<T>(this PSql<T> psql, String op, Expression<Func<T, object>> expr) where T : DatabaseTable
        {
            AndOrImpl(psql, expr, Sql.Or, op);
            return psql;
        }
        public static PSql<T, V> Or<T, V>(this PSql<T, V> psql, Expression<Func<T, V, object>> expr)
            where T : DatabaseTable, new() where V : DatabaseTable
        {
            AndOrImpl(psql, expr, Sql.Or, "=", ExprProcessor.ColumnFormat.FullName);
            return psql;
        }
        public static PSql<T, V> Or<T, V>(this PSql<T, V> psql, String op, Expression<Func<T, V, object>> expr)
            where T : DatabaseTable, new() where V : DatabaseTable
        {
            AndOrImpl(psql, expr, Sql.Or, op, ExprProcessor.ColumnFormat.FullName);
            return psql;
        }
        #endregion "Conditionals"

        #region "SubQuery"
        // This is for tacking on a subquery to an existing query.
        //  This process will init a psql param object that holds the embedded query and copy both the
        //  query text as well as the parameters to the existing psql object.
        //
        // embed - pass a psql object that will be added as a sub query
        // skip_count - skips initial values in the embedded object's parameters, used for pulling extra
        //  details from subqueries like WithCount() results

        public static PSql<T> AndWhereSubq<T>(this PSql<T> psql, PSql embed, int skip_count) where T : DatabaseTable
        {
            // Checks whether a piece exactly equal to "WHERE" is already in the list and, if so,
            // joins with AND. Pieces copied in by Sub count too, so an earlier subquery's WHERE
            // also makes this an AND.
            psql.Pieces.Add(psql.Pieces.Contains("WHERE") ? Sql.And.Text : "WHERE");
            psql.Pieces.Add("(");

            // Only an embedded query whose first piece is "WHERE" is accepted. That keyword is
            // dropped so its condition sits inside the parentheses opened above. Any other shape,
            // including an empty query, throws.
            if (embed.Pieces.Count > 0 && embed.Pieces[0] == "WHERE")
                psql.Pieces.AddRange(embed.Pieces.Skip(1));
            // no support for WHERE EXISTS at the moment
            else
                throw new Exception("Unsupported subquery kind");

            // The first skip_count parameters of the embedded query are not carried over. The rest
            // are rebound on this query in their original order, so the skipped values must be
            // ones its condition text does not refer to.
            foreach (var param in embed.Parameters.Skip(skip_count))
                psql.BindParameter(param.Value);

            psql.Pieces.Add(")");

            return psql;
        }
        #endregion

        // And where internals
        #region "Sub Routines"


        // Support for the WHERE/AND WHERE/OR WHERE mixed engine powered by the builder pattern magic...
        static void AndOrWhereImpl(this PSql psql, LambdaExpression expr,
            SqlKeyword and_or, string op = "=", ExprProcessor.ColumnFormat cf = ExprProcessor.ColumnFormat.Name)
        {
            // Due to choices in handling, Where and AndWhere are pretty much expected to be manually
            //  typed, support already exists in psql parameters but shouldn't need to yet
            psql.Pieces.Add(psql.Pieces.Contains("WHERE") ? and_or.Text : "WHERE");

            // The connective or WHERE has already been written above, so WhereImpl is told not to
            // add its own keyword.
            WhereImpl(psql, false, expr, op, cf);
        }

        static void WhereImpl(this PSql psql, bool use_keyword, LambdaExpression expr,
            string op = "=", ExprProcessor.ColumnFormat cf = ExprProcessor.ColumnFormat.Name)
        {
            if (use_keyword)
                psql.Pieces.Add("WHERE");

            // Only the exact, case-sensitive strings "IN" and "NOT IN" switch to MatchIn, and the
            // column format is not passed to it. Every other op, such as ">=" or "LIKE", goes to
            // Match with cf.
            ExprProcessor match = op == "IN" || op == "NOT IN" ? new MatchIn(op) : new Match(op, cf);

            Expr.ParseEx(expr, match, psql);
        }

        static void AndOrImpl(this PSql psql, LambdaExpression expr,
            SqlKeyword and_or, string op = "=", ExprProcessor.ColumnFormat cf = ExprProcessor.ColumnFormat.Name)
        {
            psql.Pieces.Add(and_or.Text);

            ExprProcessor match = op == "IN" || op == "NOT IN" ? new MatchIn(op) : new Match(op, cf);

            Expr.ParseEx(expr, match, psql);
        }

        static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();
        #endregion "Sub Routines"
    }
}
