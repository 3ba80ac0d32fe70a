/*
 * Describes one row of the RefInteropPlate table through DatabaseTable<RefInteropPlate>. The
 * [DbColumn] properties describe its columns, and the auto-increment [Key] id is what
 * KeyExpression hands to the base class. The reader constructors fill an instance from a query
 * result row. DateTime turns the stored Time number into a local date and time.
 */
namespace LPRService.Database
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Linq.Expressions;
    using DbProvider;

    public class RefInteropPlate : DatabaseTable<RefInteropPlate>
    {
        public RefInteropPlate() { }

        public RefInteropPlate(System.Data.IDataReader rdr)
            : base(rdr) { }

        /// <summary>
        /// Hands both the result row and the selector expression on to DatabaseTable, as the
        /// single-argument form does with the reader alone.
        /// </summary>
        public RefInteropPlate(System.Data.IDataReader rdr, Expression<Func<RefInteropPlate, object>> expr)
            : base(rdr, expr) { }

        [Key]
        [DbColumn(AutoIncrement = true, Constraint = "NOT NULL")]
        public long RefInteropPlateId { get; set; }

        /// <summary>
        /// This link is marked deprecated; the row is also linked through
        /// InteropPlate_PlateGroupUid, which carries the same vendor foreign-key setting.
        /// </summary>
        [DbColumn(Deprecated = true, UseVendorFKConstraint = true, FKName = "InteropPlateId")]
        public ulong InteropPlate_PlateId { get; set; }

        [DbColumn(UseVendorFKConstraint = true)]
        public Guid InteropPlate_PlateGroupUid { get; set; }

        [DbColumn]
        public double Time { get; set; }

        [DbColumn]
        public string Text { get; set; }

        [DbColumn]
        public string NormText { get; set; }

        [DbColumn]
        public long Left { get; set; }

        [DbColumn]
        public long Right { get; set; }

        [DbColumn]
        public long Top { get; set; }

        [DbColumn]
        public long Bottom { get; set; }

        [DbColumn]
        public long Confidence { get; set; }

        [DbColumn]
        public int EngineType { get; set; }

        [DbColumn]
        public uint FrameWidth { get; set; }

        [DbColumn]
        public uint FrameHeight { get; set; }

        [DbColumn]
        public long Time2 { get; set; }

        [DbColumn]
        public int ServiceId { get; set; }

        [DbColumn]
        public string LicenceId { get; set; }

        public string AdditionalData { get; set; }
        public string AdditionalData1 { get; set; }

        public DateTime DateTime
        {
            // Time is read as an OLE Automation date: whole days plus the fraction of a day, so a
            // fraction of 0.5 is noon. FromOADate gives an unspecified kind, which ToLocalTime
            // treats as UTC before converting.
            get { return DateTime.FromOADate(Time).ToLocalTime(); }
        }

        public override System.Linq.Expressions.Expression<Func<object>> KeyExpression
        {
            get { return () => RefInteropPlateId; }
        }
    }
}
