/*
 * Stores service settings as key–value rows. ItemId is the row key returned by KeyExpression and
 * Value holds the text of the setting. The string constants name the ItemId entries used for
 * schema versions and revision counters.
 */
namespace LPRService.Database
{
    using System;
    using System.Linq.Expressions;
    using DbProvider;

    public class ServiceConfig : DatabaseTable<ServiceConfig>
    {
        [DbColumn]
        public string ItemId { get; set; }

        [DbColumn]
        public string Value { get; set; }

        public ServiceConfig() { }
        public ServiceConfig(System.Data.IDataReader rdr) : base(rdr) { }

        public override Expression<Func<object>> KeyExpression
        {
            get { return () => ItemId; }
        }

        public const string DatabaseVersion = @"DatabaseVersion";

        public const string TriggerRevision = @"TriggerRevision";

        public const string TagRevision = @"TagRevision";

        public const string TagsDatabaseVersion = @"TagsDatabaseVersion";
    }
}
