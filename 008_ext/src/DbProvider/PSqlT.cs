/*
 * Typed query whose result rows become T objects. Each T is built with
 * Activator.CreateInstance(typeof(T), reader), so T needs a constructor that accepts the reader.
 * Constructors register T in Types for the FOR UPDATE OF suffix. Each read method binds first, so
 * one instance can be read only once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DbProvider
{
    public class PSql<T> : PSql
        where T : DatabaseTable
    {
        public PSql(DbConnection dbc, IDbCommand c)
            : base(dbc, c)
        {
            RegisterType();
        }

        /// <summary>
        /// The implicit base constructor runs Init() first. Init(p, clear) then replaces those
        /// lists with p's lists or with new empty ones.
        /// </summary>
        public PSql(PSql p, bool clear = false)
        {
            Init(p, clear);
            RegisterType();
        }

        private void RegisterType()
        {
            var ctype = typeof (T);

            if (!Types.Contains(ctype))
            {
                Types.Add(ctype);
            }
        }

        /// <summary>
        /// Requires exactly one row. With zero rows or with two or more it throws, and
        /// LockConnection rethrows after releasing the lock.
        /// </summary>
        public T ReadSingle()
        {
            T re = null;

            Bind();

            LockConnection(() =>
            {
                using (var r = Command.ExecuteReader())
                {
                    if (r.Read())
                    {
                        re = (T) Activator.CreateInstance(typeof(T), r);
                    }
                    else
                    {
                        throw new InvalidOperationException("No results");
                    }

                    if (r.Read())
                    {
                        throw new InvalidOperationException("Multiple results");
                    }
                }
            });

            return re;
        }

        /// <summary>
        /// Returns null when there are no rows, and throws if there is more than one row.
        /// </summary>
        public T ReadSingleOrDefault()
        {
            T re = null;

            Bind();

            LockConnection(() =>
            {
                using (var r = Command.ExecuteReader())
                {
                    if (r.Read())
                    {
                        re = (T) Activator.CreateInstance(typeof(T), r);
                    }

                    if (r.Read())
                    {
                        throw new InvalidOperationException("Multiple results");
                    }
                }
            });

            return re;
        }

        /// <summary>
        /// Returns only when there are two or more rows. Zero rows or exactly one row throws.
        /// </summary>
        public List<T> ReadMany()
        {
            List<T> re = ReadAny();

            switch (re.Count)
            {
                case 0:
                    throw new InvalidOperationException("No results");
                case 1:
                    throw new InvalidOperationException("One result");
                default:
                    return re;
            }
        }

        public List<TResult> ReadAnyAs<TResult>()
            where TResult : DatabaseTable
        {
            return this.To<TResult>().ReadAny();
        }

        public List<T> ReadAny()
        {
            var re = new List<T>();

            ReadAny((rdr) =>
            {
                re.Add((T) Activator.CreateInstance(typeof(T), rdr));
            });

            return re;
        }

        /// <summary>
        /// Takes the first row and ignores any that follow. Throws when there are no rows.
        /// </summary>
        public T ReadFirst()
        {
            return (T) ReadFirst((rdr) => Activator.CreateInstance(typeof (T), rdr));
        }

        public T ReadFirstOrDefault()
        {
            return (T) ReadFirst((rdr) => Activator.CreateInstance(typeof(T), rdr), true);
        }

        /// <summary>
        /// maybenull decides whether an empty result returns null or throws "No results".
        /// </summary>
        private dynamic ReadFirst(Func<IDataReader, dynamic> action, bool maybenull = false)
        {
            Bind();

            dynamic re = null;

            LockConnection(() =>
            {
                using (var r = Command.ExecuteReader())
                {
                    if (r.Read())
                    {
                        re = action(r);
                    }
                    else
                    {
                        if (!maybenull)
                        {
                            throw new InvalidOperationException("No results");
                        }
                    }
                }
            });

            return re;
        }
    }
}
