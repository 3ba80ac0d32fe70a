using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DbProvider
{
    public partial class PSql
    {
        // SQL written as it is (CommandText set) for the command: it stands for the query that a following Select<T>()
        // builds, so raw SQL reads into a table type. Kept per command, which every PSql built from this one shares.
        private static readonly ConditionalWeakTable<IDbCommand, string> _raw_text = new ConditionalWeakTable<IDbCommand, string>();

        private string RawCommandText
        {
            // Null when there is no command or no raw text for it. CommandText then falls back to
            // the joined pieces.
            get { return Command != null && _raw_text.TryGetValue(Command, out var text) ? text : null; }
            set
            {
                if (Command == null)
                    throw new InvalidOperationException("PSql without a command");
                // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
                // first. The entry lives as long as the command does.
                _raw_text.Remove(Command);
                _raw_text.Add(Command, value);
            }
        }
    }

    public static class PSqlReadExtensions
    {
        /// <summary>The rows that meet the condition.</summary>
        public static List<T> ReadAnyConditional<T>(this PSql<T> p, Func<T, bool> condition) where T : DatabaseTable
        {
            // The filter runs in memory after every row has been read.
            return p.ReadAny().Where(condition).ToList();
        }
    }
}
