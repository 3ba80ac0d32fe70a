/*
 * Extension helpers for an IDbCommand: mapping reader rows to table objects, running one or
 * several non-query statements on the same command, swapping single quotes for double quotes, and
 * preparing a stored function call with positional Npgsql parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Ralsavel.Internal.LibCommon;
using Npgsql;

namespace DbProvider
{
    public static class DbExtensions
    {
        public static List<T> ReadAny<T>(this IDbCommand c) where T: DatabaseTable<T>
        {
            var ret = new List<T>();
            using (var rd = c.ExecuteReader())
            {
                // Each row goes to a T constructor that accepts the reader, so T needs such a
                // constructor.
                while (rd.Read())
                    ret.Add((T)Activator.CreateInstance(typeof(T), rd));
            }

            return ret;
        }

        public static int[] ExecNonQuery(this IDbCommand c, string[] commands)
        {
            var n = commands.Length;
            var ret = new int[n];
            for (var i = 0; i < n; i++)
                ret[i] = c.ExecNonQuery(commands[i]);
            return ret;
        }

        public static int ExecNonQuery(this IDbCommand c, string command)
        {
            c.CommandText = command;
            return c.ExecuteNonQuery();
        }

        /// <summary>
        /// Single quotes to double quotes (SQL pitfall workaround)
        /// </summary>
        public static string SQ(this string src)
        {
            return src.Replace('\'', '"');
        }

        /// <summary>
        /// sets stored function (procedure) to be called with args
        /// </summary>
        public static void SetFunc(this IDbCommand c, string func_name, params object[] args)
        {
            // Clearing first keeps parameters from an earlier call out of this one.
            c.Parameters.Clear();
            c.CommandText = func_name;

            foreach (var a in args)
            {
                // The name depends on the count before adding, so each argument gets its own
                // position.
                var pn = _g.W(":p{0}", c.Parameters.Count);
                // A ready NpgsqlParameter keeps its settings but is renamed.
                var p = a as NpgsqlParameter ?? new NpgsqlParameter {Value = a};
                p.ParameterName = pn;
                c.Parameters.Add(p);
            }
        }
    }
}
