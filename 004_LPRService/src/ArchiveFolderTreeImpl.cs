/*
 * Mirrors an on-disk archive of numbered year, month, day and hour folders as an in-memory tree of
 * nodes, loaded lazily from disk and kept in ascending order. Callers find or create the hour
 * folder for a time, ask MinTime for the oldest hour that still holds data, and delete whole
 * folders; adding or deleting a node also creates or deletes its folder. A base folder that cannot
 * be created marks the tree Disabled instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LPRService
{
	// NOT thread-safe
	internal class ArchiveFolderTreeImpl
	{
		private readonly IExceptionLog _exceptionLog;

		private List<YearNode> _years;
		private IList<YearNode> _yearsReadOnly;

		public readonly string Path;
		public bool Disabled { get; private set; }
		
		public ArchiveFolderTreeImpl(string full_path, IExceptionLog exception_log)
		{
			_exceptionLog = exception_log;
			Path = ArchiveFolderTreeHelpers.RemoveTrailingDirectorySeparator(full_path);

			// An existing base folder leaves Disabled false; only a failed creation sets it.
			if (Directory.Exists(Path))
				return;

			try
			{
				CreateFolder(Path);
			}
			catch (Exception e)
			{
				_exceptionLog.LogException(e);
				Disabled = true;
			}

		}

		public IList<YearNode> Years
		{
			get
			{
				// The disk is scanned only on first access; the read-only wrapper shares the list,
				// so later inserts and removals show through it.
				if (_years != null)
					return _yearsReadOnly;
				
				var nums = GetSortedNumericFolders(Path, YearNode.MinAllowedYear, YearNode.MaxAllowedYear);
				
				_years = new List<YearNode>(nums.Count);
				foreach (var num in nums)
					_years.Add(new YearNode(this, num, _exceptionLog));
				_yearsReadOnly = _years.AsReadOnly();
				return _yearsReadOnly;
			}
		}

		public YearNode FindYear(int year)
		{
			return Years.FirstOrDefault(yearNode => yearNode.Year == year);
		}

		public HourNode FindHour(DateTime date)
		{
			return FindYear(date.Year)?.FindMonth(date.Month)?.FindDay(date.Day)?.FindHour(date.Hour);
		}

		public HourNode FindOrCreateHour(DateTime time)
		{
			// Only the missing levels are created, from the first absent one downward.
			var year = FindYear(time.Year);
			if (year == null)
				return AddYear(time.Year).AddMonth(time.Month).AddDay(time.Day).AddHour(time.Hour);

			var month = year.FindMonth(time.Month);
			if (month == null)
				return year.AddMonth(time.Month).AddDay(time.Day).AddHour(time.Hour);

			var day = month.FindDay(time.Day);
			if (day == null)
				return month.AddDay(time.Day).AddHour(time.Hour);

			var hour = day.FindHour(time.Hour);
			if (hour == null)
				return day.AddHour(time.Hour);
	
			return hour;
		}

		public DateTime MinTime
		{
			get
			{
				// Reading MinTime has side effects: leading empty years, months and days, and
				// empty hours, are deleted from disk and tree until an hour with content, or one
				// whose delete fails, is found; DateTime.MaxValue means nothing remains.
				while (Years.Count > 0)
				{
					var year = Years[0];
					if (year.Months.Count == 0)
						DeleteYear(year.Year);
					else
					{
						var month = year.Months[0];
						if (month.Days.Count == 0)
							year.DeleteMonth(month.Month);
						else
						{
							var day = month.Days[0];
							if (day.Hours.Count == 0)
								month.DeleteDay(day.Day);
							else
							{
								var hour = day.Hours[0];
								if (!hour.IsEmpty || !day.DeleteHour(hour.Hour))
									return new DateTime(year.Year, month.Month, day.Day, hour.Hour, 0, 0);
							}
						}
					}
				}
				return DateTime.MaxValue;
			}
		}

		public YearNode AddYear(int year)
		{
			// Reading Years here forces the lazy load, so _years is non-null before the insert;
			// the backward scan keeps years ascending and rejects duplicates.
			int index = Years.Count;
			while (index > 0)
			{
				if (Years[index - 1].Year < year)
					break;
				if (Years[index - 1].Year == year)
					throw new ApplicationException("Such year already exists: " + year);
				index--;
			}
			var result = new YearNode(this, year, _exceptionLog);
			CreateFolder(result.Path);
			_years.Insert(index, result);
			// With three or more years, a year added at either end calls CleanupMemory on its
			// neighbour: years 2020 and 2021 plus 2022 gives index 2, so 2021 is cleaned.
			if (_years.Count < 3)
				return result;
			if (index == 0)
				_years[index + 1].CleanupMemory();
			else if (index == _years.Count - 1)
				_years[index - 1].CleanupMemory();
			return result;
		}

		public void DeleteYear(int year)
		{
			for (int i = 0; i < Years.Count; i++)
			{
				if (Years[i].Year == year)
				{
					// A failed folder delete is only logged; the node is still removed.
					TryDeleteFolder(Years[i].Path, _exceptionLog);
					_years.RemoveAt(i);
					return;
				}
			}
			throw new ApplicationException("Year not found: " + year);
		}

		public static List<int> GetSortedNumericFolders(string path, int min, int max)
		{
			var result = new List<int>();
			foreach (var subpath in Directory.GetDirectories(path))
			{
				int num;
				// Non-numeric names and numbers outside min..max inclusive are skipped.
				if (Int32.TryParse(System.IO.Path.GetFileName(subpath), out num) && num >= min && num <= max)
					result.Add(num);
			}
			result.Sort();
			return result;
		}

		public static void CreateFolder(string path)
		{
			// CreateDirectory also succeeds for an existing folder, so in that case this only
			// re-applies the NotContentIndexed attribute.
			Directory.CreateDirectory(path).Attributes |= FileAttributes.NotContentIndexed;
		}

		public static void TryDeleteFolder(string path, IExceptionLog exceptionLog)
		{
			try
			{
				Directory.Delete(path, true);
			}
			catch (Exception e)
			{
				exceptionLog.LogException(e);
			}
		}

	}
}
