/*
 * Maps one database row holding an instance's Guid, a numeric timestamp and an integer import flag
 * onto a DatabaseTable subclass, whose base reads the auto-incremented integer key through
 * KeyExpression.
 */
using DbProvider;
using NLog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace LPRService.Database
{
	public class InstanceConfig : DatabaseTable<InstanceConfig>
	{
		private static readonly Logger log = LogManager.GetCurrentClassLogger();
		public InstanceConfig() : base() { }
		public InstanceConfig(System.Data.IDataReader rdr) : base(rdr) { }

		[Key]
		[DbColumn(AutoIncrement = true, Constraint = "NOT NULL")]
		public Int32 InstanceConfigId { get; set; }

		[DbColumn]
		public Guid InstanceUid { get; set; }

		[DbColumn]
		public Int64 Timestamp { get; set; }

		[DbColumn]
		public Int32 ImportActive { get; set; }

		#region DatabaseTable overrides
		public override Expression<Func<object>> KeyExpression { get => () => InstanceConfigId; }
		#endregion
	}
}
