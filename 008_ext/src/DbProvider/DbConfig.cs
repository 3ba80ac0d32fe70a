/*
 * Holds database settings as a case-insensitive key/value map and builds a semicolon-separated
 * connection string from it, unless a full connection string was given at construction. Keys are
 * normalized by replacing underscores with spaces, so User_Id and 'User Id' are one entry.
 * Equality and hashing both work from the settings and the built string, which lets the dispatcher
 * detect a changed config under the same name.
 */
using System;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;

namespace DbProvider
{
    public class DbConfig: Ralsavel.Internal.LibCommon.IIndexer<string, object>
    {
        /// <summary>
        /// When non-empty, this replaces the built connection string entirely.
        /// </summary>
        private readonly string _override;
        private readonly Dictionary<string, object> _map = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

        public DbConfig()
        {
            _override = null;
        }

        public DbConfig(string connection_string)
        {
            _override = connection_string;
        }

        [JsonIgnore]
        public string PrintableDbName => Database;

        [JsonIgnore]
        public string ConnectionString
        {
            get
            {
                if (String.IsNullOrEmpty(_override) == false)
                    return _override;

                // Name, Cache, Driver and Database never appear in the output, nor do blank
                // values; Server=db1, User_Id=app and Password=x give entries such as
                // 'Server=db1;User Id=app;Password=x'.
                return String.Join(";", _map
                    .Where(x => _ExcludedFields.Contains(x.Key) == false && !string.IsNullOrWhiteSpace(x.Value?.ToString()))
                    .Select(x => $"{KeyName(x.Key)}={x.Value}"));
            }
        }

        [JsonIgnore]
        public string PrintableConnectionString
        {
            get
            {
                // Unlike ConnectionString, blank values are kept and the override is ignored; only
                // the Password entry's value is masked.
                var d = new Dictionary<string, object>();
                foreach (var x in _map)
                {
                    if (_ExcludedFields.Contains(x.Key))
                        continue;

                    var v = x.Key == "Password"
                        ? "*****"
                        : x.Value;

                    d.Add(x.Key, v);
                }

                return String.Join(";", d.Select(x => $"{KeyName(x.Key)}={x.Value}"));
            }
        }

        static readonly string[] _ExcludedFields = new[] { nameof(Name), nameof(Cache), nameof(Driver), nameof(Database) };

        private static string KeyName(string s)
        {
            return s.Replace("_", " ");
        }

        public Object this[string key]
        {
            get
            {
                // Reading a missing key inserts an empty string, so merely reading a property such
                // as Server adds it to the map; ConnectionString then skips such blank entries.
                var k = KeyName(key);
                if (_map.ContainsKey(k))
                    return _map[k];
                _map.Add(k, "");
                return "";
            }

            set
            {
                var k = KeyName(key);
                if (_map.ContainsKey(k))
                    _map[k] = value;
                else
                    _map.Add(k, value);
            }
        }

        public string Name { set { this[nameof(Name)] = value; } get { return (string)this[nameof(Name)]; } }
        public string Driver { set { this[nameof(Driver)] = value; } get { return (string)this[nameof(Driver)]; } }
        public string Cache { set { this[nameof(Cache)] = value; } get { return (string)this[nameof(Cache)]; } }
        public string Server { set { this[nameof(Server)] = value; } get { return (string)this[nameof(Server)]; } }
        public string Database { set { this[nameof(Database)] = value; } get { return (string)this[nameof(Database)]; } }
        /// <summary>
        /// Uses the space form 'User Id' so it matches the key written into the connection string.
        /// </summary>
        public string User_Id { set { this[KeyName(nameof(User_Id))] = value; } get { return (string)this[KeyName(nameof(User_Id))]; } }
        public string Password { set { this[nameof(Password)] = value; } get { return (string)this[nameof(Password)]; } }

        public override int GetHashCode()
        {
            // Each step XORs in the character's low byte and shifts left 8 bits, so only the last
            // three characters survive in the 32-bit result. For "ab", 97 gives 24832, then
            // (24832^98)<<8 gives 6382080.
            return ConnectionString.Aggregate(0, (current, c) => (current ^ c % 256) << 8);
        }

        public override bool Equals(object o)
        {
            return this == (o as DbConfig);
        }

        public static bool operator !=(DbConfig a, DbConfig b)
        {
            return !(a == b);
        }

        public static bool operator ==(DbConfig a, DbConfig b)
        {
            if (ReferenceEquals(a, b))
                return true;

            // Casts to object so the null checks do not call this operator recursively.
            if (((object)a == null) || ((object)b == null))
                return false;

            // Reading these properties may add empty entries to both maps; those keys are excluded
            // from the connection string, so the comparison is unaffected.
            return a.Name == b.Name
                && a.Cache == b.Cache
                && a.Driver == b.Driver
                && a.Database == b.Database
                && a.ConnectionString == b.ConnectionString;
        }
    }
}
