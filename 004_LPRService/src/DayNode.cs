/*
 * Represents one day folder in the archive tree at root/year/month/day, sitting under a month and
 * above its hour folders. The hour list is read from disk on first access and then cached, so
 * AddHour and DeleteHour must change both the folder and the cached list. Removing the last hour
 * asks the parent month to delete this day, which can cascade further up the tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ralsavel.Internal.LibCommon;

namespace LPRService
{
	// NOT thread-safe
	internal class DayNode
	{
		public const int MinAllowedDay = 1;

		public readonly int Day;
		public readonly MonthNode ParentMonth;

		private readonly IExceptionLog _exceptionLog;
		private List<HourNode> _hours;
		private IList<HourNode> _hoursReadOnly;

		/// <summary>
		/// The upper bound depends on the month and on leap years. For example, month 2 of 2020
		/// gives 29.
		/// </summary>
		public static int MaxAllowedDay(int month, int year)
		{
			return DateTime.DaysInMonth(year, month);
		}

		/// <summary>
		/// Numbers are formatted invariantly and without padding, so day 7 of March 2020 maps to
		/// root\2020\3\7.
		/// </summary>
		public string Path => System.IO.Path.Combine(ParentMonth.ParentYear.ParentRoot.Path, ParentMonth.ParentYear.Year.ToString(CultureInfo.InvariantCulture), ParentMonth.Month.ToString(CultureInfo.InvariantCulture), Day.ToString(CultureInfo.InvariantCulture));

		public IList<HourNode> Hours
		{
			get
			{
				if (_hours != null)
					return _hoursReadOnly;

				// Only hour numbers in the range 0..23 are requested. The read-only wrapper is a
				// view over _hours, so later inserts and removals show through it.
				var nums = ArchiveFolderTreeImpl.GetSortedNumericFolders(Path, HourNode.MinAllowedHour, HourNode.MaxAllowedHour);

				_hours = new List<HourNode>(nums.Count);
				foreach (var num in nums)
					_hours.Add(new HourNode(this, num, _exceptionLog));
				_hoursReadOnly = _hours.AsReadOnly();
				return _hoursReadOnly;
			}
		}

		public HourNode FindHour(int hour)
		{
			return Hours.FirstOrDefault(hoursNode => hoursNode.Hour == hour);
		}

		public DayNode(MonthNode parent, int day, IExceptionLog exceptionLog)
		{
			if (parent == null)
				throw new ArgumentNullException("parent");
			if (day < MinAllowedDay || day > MaxAllowedDay(parent.Month, parent.ParentYear.Year))
				throw new ArgumentOutOfRangeException("day");

			_exceptionLog = exceptionLog;
			ParentMonth = parent;
			Day = day;
		}

		public HourNode AddHour(int hour)
		{
			// Reading Hours here loads the cache, which the direct use of _hours below relies on.
			// The scan runs backward through the ascending list: with hours 1, 5 and 9 and a new
			// hour 6, it passes 9, stops at 5 and inserts at index 2. A duplicate throws before
			// any folder is created.
			int index = Hours.Count;
			while (index > 0)
			{
				if (Hours[index - 1].Hour < hour)
					break;
				if (Hours[index - 1].Hour == hour)
					throw new ApplicationException("Such hour already exists: " + hour);
				index--;
			}
			var result = new HourNode(this, hour, _exceptionLog);
			ArchiveFolderTreeImpl.CreateFolder(result.Path);
			_hours.Insert(index, result);
			return result;
		}

		public bool DeleteHour(int hour)
		{
			for (int i = 0; i < Hours.Count; i++)
			{
				if (Hours[i].Hour == hour)
				{
					ArchiveFolderTreeImpl.TryDeleteFolder(Hours[i].Path, _exceptionLog);
					// If the folder still exists after the delete attempt, the node stays in the
					// list and false is returned, which keeps the cache matching the disk.
					if (System.IO.Directory.Exists(Hours[i].Path))
						return false;
					_hours.RemoveAt(i);
					// When the last hour is gone, the day is removed from its month. This can also
					// remove the month and the year.
					if (_hours.Count == 0)
						ParentMonth.DeleteDay(this.Day);
					return true;
				}
			}
			throw new ApplicationException("Hour not found: " + hour);
		}
	}
}
