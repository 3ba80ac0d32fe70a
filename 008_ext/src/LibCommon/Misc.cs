/*
 * Small shared helpers. It provides a lazily built process-wide instance per type, a base that
 * lets classes use collection-initializer syntax, and a dictionary literal exposed read-only. It
 * also has one-line string, file and logging wrappers, plus conversion of a DateTime to Unix
 * milliseconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace Ralsavel.Internal.LibCommon
{
    /// <summary>
    /// A process-wide singleton of T.
    /// </summary>
    public static class Static<T> where T : new()
    {
        /// <summary>
        /// ExecutionAndPublication constructs at most one T even when several threads call V first;
        /// if the constructor throws, Lazy keeps the exception and every later V rethrows it.
        /// </summary>
        private static readonly Lazy<T> _value = new Lazy<T>(() => new T(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static T V()
        {
            return _value.Value;
        }
    }

    public interface IIndexer<TKey, TValue>
    {
        TValue this[TKey key] { get; set; }
    }

    /// <summary>
    /// Base of the classes that are filled through collection initialisers.
    /// </summary>
    public abstract class EnumInitializer : IEnumerable
    {
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Yields nothing: IEnumerable is there only so C# collection initializer syntax, which
            // also needs an Add method, is allowed on subclasses.
            return Enumerable.Empty<object>().GetEnumerator();
        }
    }

    public class RoDictionaryLiteral<TKey, TValue> : EnumInitializer
    {
        private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();

        /// <summary>
        /// Each get returns a new read-only wrapper over the same dictionary, so later Add calls
        /// show through earlier wrappers.
        /// </summary>
        public ReadOnlyDictionary<TKey, TValue> Value => new ReadOnlyDictionary<TKey, TValue>(_items);

        public void Add(TKey key, TValue value)
        {
            // A duplicate key throws ArgumentException, as Dictionary.Add does.
            _items.Add(key, value);
        }
    }

    public static class Ext
    {
        public static void LogWith(LF.Fmt message, Action<string> sink)
        {
            sink(message?.ToString());
        }

        public static string TrimWhitespace(this string s)
        {
            return s?.Trim();
        }
    }

    public static class Misc
    {
        public static string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }
    }

    public static class UnixTime
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long UnixTimestamp_Milliseconds(DateTime t)
        {
            // An Unspecified 1970-01-01 00:00:01 gives 1000; fractions of a millisecond are cut
            // off by the cast.
            return (long)((t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t) - Epoch).TotalMilliseconds; // unspecified: UTC, as the engine's times
        }
    }
}

namespace Ralsavel.Internal.LibCommon.LprIndex
{
    // The namespace is imported by the service; nothing in it is used.
    internal static class Placeholder { }
}
