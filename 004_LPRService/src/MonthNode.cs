/*
 * Represents one month folder at root/year/month. It caches its day folders the first time they
 * are read from disk, and keeps that list sorted when days are added. Deleting a day removes its
 * folder and list entry, and removing the last day asks the parent year to delete this month.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ralsavel.Internal.LibCommon;

namespace LPRService
{
		// NOT thread-safe
	internal class MonthNode
	{
		public const int MinAllowedMonth = 1;
		public const int MaxAllowedMonth = 12;

		public readonly int Month;
		public readonly YearNode ParentYear;

		private readonly IExceptionLog _exceptionLog;
		private List<DayNode> _days;

		private IList<DayNode> _daysReadOnly;

		public string Path => System.IO.Path.Combine(this.ParentYear.ParentRoot.Path, ParentYear.Year.ToString(CultureInfo.InvariantCulture), Month.ToString(CultureInfo.InvariantCulture));

		public IList<DayNode> Days
		{
			get
			{
				if (_days != null)
					return _daysReadOnly;
				// The upper bound follows the month's length, for example 1..29 for February 2020.
				// Each loaded day then passes the DayNode range check in its constructor.
				var nums = ArchiveFolderTreeImpl.GetSortedNumericFolders(Path, DayNode.MinAllowedDay, DayNode.MaxAllowedDay(Month, ParentYear.Year));
				_days = new List<DayNode>(nums.Count);
				foreach (var num in nums)
					_days.Add(new DayNode(this, num, _exceptionLog));
				_daysReadOnly = _days.AsReadOnly();
				return _daysReadOnly;
			}
		}

		public DayNode FindDay(int day)
		{
			return Days.FirstOrDefault(daysNode => daysNode.Day == day);
		}

		public MonthNode(YearNode parent, int month, IExceptionLog exceptionLog)
		{
			_exceptionLog = exceptionLog;
			if (parent == null) throw new ArgumentNullException("parent");
			if (month < MinAllowedMonth || month > MaxAllowedMonth) throw new ArgumentOutOfRangeException("month");

			ParentYear = parent;
			Month = month;
		}

		public DayNode AddDay(int day)
		{
			// Reading Days first ensures _days is loaded. The backward scan finds the sorted
			// insertion point and throws on a duplicate before anything is created. An
			// out-of-range day throws in the DayNode constructor, also before CreateFolder runs.
			int index = Days.Count;
			while (index > 0)
			{
				if (Days[index - 1].Day < day)
					break;
				if (Days[index - 1].Day == day)
					throw new ApplicationException("Such day already exists: " + day);
				index--;
			}
			var result = new DayNode(this, day, _exceptionLog);
			ArchiveFolderTreeImpl.CreateFolder(result.Path);
			_days.Insert(index, result);
			return result;
		}

		public void DeleteDay(int day)
		{
			for (int i = 0; i < Days.Count; i++)
			{
				if (Days[i].Day == day)
				{
					// Unlike DeleteHour, the entry is removed from the list whether or not the
					// folder could actually be deleted.
					ArchiveFolderTreeImpl.TryDeleteFolder(Days[i].Path, _exceptionLog);
					_days.RemoveAt(i);
					// Removing the last day cascades to the year, which may then remove itself
					// from the root.
					if (_days.Count == 0)
						ParentYear.DeleteMonth(this.Month);
					return;
				}
			}
			throw new ApplicationException("Day not found: " + day);
		}
	}
}
