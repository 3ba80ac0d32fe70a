/*
 * Represents a leaf hour folder at root/year/month/day/hour. It has no child list; it only
 * validates its hour, builds its path and reports whether the folder is empty.
 */
using System;
using System.Globalization;
using Ralsavel.Internal.LibCommon;

namespace LPRService
{
	// NOT thread-safe
	internal class HourNode
	{
		public const int MinAllowedHour = 0;
		public const int MaxAllowedHour = 23;

		public readonly int Hour;
		public readonly DayNode ParentDay;

		private readonly IExceptionLog _exceptionLog;

		public string Path => System.IO.Path.Combine(ParentDay.ParentMonth.ParentYear.ParentRoot.Path, ParentDay.ParentMonth.ParentYear.Year.ToString(CultureInfo.InvariantCulture), ParentDay.ParentMonth.Month.ToString(CultureInfo.InvariantCulture), ParentDay.Day.ToString(CultureInfo.InvariantCulture), Hour.ToString(CultureInfo.InvariantCulture));

		public HourNode(DayNode parent, int hour, IExceptionLog exceptionLog)
		{
			if (parent == null)
				throw new ArgumentNullException("parent");
			if (hour < MinAllowedHour || hour > MaxAllowedHour)
				throw new ArgumentOutOfRangeException("hour");

			_exceptionLog = exceptionLog;
			ParentDay = parent;
			Hour = hour;
		}

		public bool IsEmpty
		{
			get
			{
				// Any failure, such as a missing folder or a failed native search, is logged and
				// reported as not empty. As a result, an unreadable folder is never reported as
				// empty.
				try
				{
					return ArchiveFolderTreeHelpers.IsDirectoryEmptyFast(Path);
				}
				catch (Exception e)
				{
					_exceptionLog.LogException(e);
					return false;
				}
			}
		}

	}
}
