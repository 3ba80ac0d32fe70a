/*
 * Query that registers two table types, T1 and T2, so the FOR UPDATE OF suffix names both.
 */
using System;
using System.Data;
using System.Linq;

namespace DbProvider
{
    public sealed class PSql<T1, T2> : PSql
        where T1 : DatabaseTable, new()
        where T2 : DatabaseTable
    {
        public PSql(DbConnection dbc, IDbCommand c)
            : base(dbc, c)
        {
            RegisterTypes();
        }

        public PSql(PSql p, bool clear = false)
        {
            Init(p, clear);
            RegisterTypes();
        }

        private void RegisterTypes()
        {
            // Where is evaluated lazily inside the foreach loop, so if T1 and T2 are the same
            // type, the second check finds it already added and Types gains only one entry.
            var newtypes = new []
                {
                    typeof (T1),
                    typeof (T2)
                }
                .Where((type) => !Types.Contains(type));

            foreach (var newtype in newtypes)
            {
                Types.Add(newtype);
            }
        }
    }
}
