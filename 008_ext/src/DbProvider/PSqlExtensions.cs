/*
 * Chainable helpers that append one clause to Pieces and return the same instance. Clause order in
 * the final SQL therefore follows call order. Column names given as strings are wrapped in double
 * quotes, and any embedded double quote is doubled. DbColumn overloads insert Config.FullName
 * unchanged.
 */
using System;
using Ralsavel.Internal.LibCommon;
using NLog;

namespace DbProvider
{
    public static class PSqlExtensions
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static PSql Limit(this PSql p, long n)
        {
            p.Pieces.Add(_g.W("LIMIT {0}", n));
            return p;
        }

        public static PSql Offset(this PSql p, long n)
        {
            p.Pieces.Add(_g.W("OFFSET {0}", n));
            return p;
        }

        public static PSql OrderBy(this PSql p, string column)
        {
            // Doubling quotes keeps the name a single identifier, for example a"b becomes "a""b".
            p.Pieces.Add(_g.W("ORDER BY \"{0}\"", column?.Replace("\"", "\"\"")));
            return p;
        }

        public static PSql OrderBy(this PSql p, DbColumn ci)
        {
            // FullName is inserted without quoting or escaping.
            p.Pieces.Add(_g.W("ORDER BY {0}", ci.Config.FullName));
            return p;
        }

        public static PSql OrderByDesc(this PSql p, string column)
        {
            p.Pieces.Add(_g.W("ORDER BY \"{0}\" DESC", column?.Replace("\"", "\"\"")));
            return p;
        }

        public static PSql OrderByDesc(this PSql p, DbColumn ci)
        {
            p.Pieces.Add(_g.W("ORDER BY {0} DESC", ci.Config.FullName));
            return p;
        }

        public static PSql Returning(this PSql p, string column)
        {
            p.Pieces.Add(_g.W("RETURNING \"{0}\"", column?.Replace("\"", "\"\"")));
            return p;
        }

        /// <summary>
        /// On a plain PSql the text passes through DbExtensions.SQ before it is added. A
        /// PSql&lt;V&gt; receiver picks the more specific overload below, which adds txt unchanged.
        /// </summary>
        public static PSql<V> Text<V>(this PSql p, String txt) 
            where V : DatabaseTable
        {
            p.Pieces.Add(DbExtensions.SQ(txt));
            return p.To<V>();
        }

        public static PSql<V> Text<V>(this PSql<V> p, String txt)
            where V : DatabaseTable
        {
            p.Pieces.Add(txt);
            return p;
        }
    }
}
