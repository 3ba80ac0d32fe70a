/*
 * Describes one plate read as a database row. The DbColumn properties hold the read text, its
 * bounding box, confidence, frame size and channel. Properties without DbColumn carry extra
 * values, such as a decoded PNG frame, a reference list and the results-view columns. Derived
 * getters turn the OLE Automation time into DateTime values and turn the box edges into a position
 * and a size.
 */
using DbProvider;
using LPRService.Shared;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace LPRService.Database
{
	public class InteropPlate : DatabaseTable<InteropPlate>
	{
		public InteropPlate() : base() { }
		public InteropPlate(System.Data.IDataReader rdr) : base(rdr) { }
		public InteropPlate(System.Data.IDataReader rdr, Expression<Func<InteropPlate, object>> expr) : base(rdr, expr) { }

		[Key]
		[DbColumn(AutoIncrement = true, Constraint = "NOT NULL")]
		public Int64 InteropPlateId { get; set; }

		[DbColumn]
		public Int32 ServiceId { get; set; }

		[DbColumn(Deprecated = true)]
		public UInt64 Frame { get; set; }

		[DbColumn]
		public Double Time { get; set; }

		[DbColumn]
		public string Text { get; set; }

		[DbColumn]
		public string NormText { get; set; }

		[DbColumn]
		public Int64 Left { get; set; }

		[DbColumn]
		public Int64 Right { get; set; }

		[DbColumn]
		public Int64 Top { get; set; }

		[DbColumn]
		public Int64 Bottom { get; set; }

		[DbColumn]
		public Int64 Confidence { get; set; }

		[DbColumn]
		public Int32 EngineType { get; set; }

		[DbColumn]
		public UInt32 FrameWidth { get; set; }

		[DbColumn]
		public UInt32 FrameHeight { get; set; }

		[DbColumn]
		public UInt32 ChannelId { get; set; }

		[DbColumn]
		public Int32 Known { get; set; }

		[DbColumn]
		public Int64 Time2 { get; set; }

		/// <summary>
		/// The UNIQUE constraint means two rows cannot share a plate group Guid.
		/// </summary>
		[DbColumn(Constraint = "UNIQUE")]
		public Guid PlateGroupUid { get; set; }

		/// <summary>
		/// FromOADate returns an Unspecified-kind value, which ToLocalTime treats as UTC, so Time
		/// is read as a UTC OLE date and shifted into the machine's zone. UTCTime below only
		/// relabels the same value as UTC, without shifting it.
		/// </summary>
		public DateTime DateTime { get { return DateTime.FromOADate(Time).ToLocalTime(); } }
		public DateTime UTCTime { get { return DateTime.SpecifyKind(DateTime.FromOADate(Time), DateTimeKind.Utc); } }

		public Int32 Direction { get; set; }
		public UInt32 Duration { get; set; }
		public string Country { get; set; }
		public Byte[] DecodedPngFrame { get; set; }

		public string DecodedFrameBase64()
		{
			// Returns null rather than an empty string when no frame was decoded.
			if (null == DecodedPngFrame) return null;
			return Convert.ToBase64String(DecodedPngFrame);
		}

		public List<RefInteropPlate> References { get; set; } = new List<RefInteropPlate>();

		// From the engine's plate JSON, kept in DB.Plate
		public Guid Uid { get; set; }
		public string Uuid { get; set; }
		public string Thumbnail { get; set; }
		public Int64 X => Left;
		public Int64 Y => Top;
		/// <summary>
		/// Width and height come from the edge coordinates: Left 100 and Right 260 give W 160.
		/// </summary>
		public Int64 W => Right - Left;
		public Int64 H => Bottom - Top;

		// Columns of the results view (ApplicationStorage.RESULTS_VIEW_NAME)
		public Guid? Id { get; set; }
		public Int32 Active { get; set; }
		public Int32? CollapseId { get; set; }
		public bool Inactive { get; set; }
		public Int32 TemplateId { get; set; }
		public string TemplateName { get; set; }
		public string AdditionalData { get; set; }
		public string AdditionalData1 { get; set; }

		#region DatabaseTable overrides
		public override Expression<Func<object>> KeyExpression { get => () => InteropPlateId; }
		#endregion
	}
}
