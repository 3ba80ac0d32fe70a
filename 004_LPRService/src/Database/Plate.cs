/*
 * Maps a triggered plate onto a table row for the DbProvider layer. DbColumn properties become
 * columns, and PlateId is the auto-incremented key named by KeyExpression. One InsertQuery
 * overload writes a Plate as it is, and the other first converts a reference reading into a Plate
 * row.
 */
namespace LPRService.Database
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Linq.Expressions;
    using DbProvider;

    /// <summary>A triggered plate as the recognition database keeps it.</summary>
    public class Plate : DatabaseTable<Plate>
    {
        public Plate() { }
        /// <summary>
        /// Fills the row from a data reader through the base class.
        /// </summary>
        public Plate(System.Data.IDataReader rdr) : base(rdr) { }

        [Key]
        [DbColumn(AutoIncrement = true, Constraint = "NOT NULL")]
        public int PlateId { get; set; }

        [DbColumn] public Guid Uid { get; set; }
        [DbColumn] public string Text { get; set; }
        [DbColumn] public string NormText { get; set; }
        [DbColumn] public string Uuid { get; set; }
        [DbColumn] public uint ChannelId { get; set; }
        [DbColumn] public double Time { get; set; }
        [DbColumn] public long Time2 { get; set; }
        [DbColumn] public long X { get; set; }
        [DbColumn] public long Y { get; set; }
        [DbColumn] public long W { get; set; }
        [DbColumn] public long H { get; set; }
        [DbColumn] public string Thumbnail { get; set; }
        [DbColumn] public int RefSerial { get; set; }
        [DbColumn] public Guid PlateGroupUid { get; set; }
        [DbColumn] public string TagsString { get; set; }
        [DbColumn] public int ServiceId { get; set; }
        [DbColumn] public string LicenceId { get; set; }

        public override Expression<Func<object>> KeyExpression { get { return () => PlateId; } }

        public static void InsertQuery(PSql p, Plate plate)
        {
            p.Insert(plate).ExecNonQuery();
        }

        /// <summary>A reference (another reading of the group's plate) as a Plate row numbered after the group's rows.</summary>
        public static void InsertQuery(PSql p, RefInteropPlate reference)
        {
            var group_uid = reference.InteropPlate_PlateGroupUid;
            // The rectangle is converted from edges to position and size; for example, Left 10,
            // Top 20, Right 110 and Bottom 60 give X 10, Y 20, W 100 and H 40. RefSerial counts
            // the group's existing rows before the insert, so a group with 2 rows gives the new
            // row serial 2. Uid, Uuid, ChannelId, Thumbnail and TagsString keep their defaults.
            InsertQuery(p, new Plate
            {
                Text = reference.Text,
                NormText = reference.NormText,
                Time = reference.Time,
                Time2 = reference.Time2,
                X = reference.Left,
                Y = reference.Top,
                W = reference.Right - reference.Left,
                H = reference.Bottom - reference.Top,
                RefSerial = p.Select<Plate>().Where(x => x.PlateGroupUid == group_uid).ReadAny().Count,
                PlateGroupUid = group_uid,
                ServiceId = reference.ServiceId,
                LicenceId = reference.LicenceId,
            });
        }
    }
}
