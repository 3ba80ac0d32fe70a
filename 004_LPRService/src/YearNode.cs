/*
 * Represents one year folder under the archive root. It lazily caches its month folders, adds
 * months in sorted order, and deletes them with a cascade up to the root when the last one goes.
 * CleanupMemory drops the cache so that the next access rebuilds it from disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ralsavel.Internal.LibCommon;

namespace LPRService
{
	// NOT thread-safe
	internal class YearNode
	{
		/// <summary>
		/// Years outside 2009..2099 are rejected by the constructor.
		/// </summary>
		public const int MinAllowedYear = 2009;
		public const int MaxAllowedYear = 2099;

		public readonly int Year;
		public readonly ArchiveFolderTreeImpl ParentRoot;

		private readonly IExceptionLog _exceptionLog;

		private List<MonthNode> _months;
		private IList<MonthNode> _monthsReadOnly;
		
		public string Path => System.IO.Path.Combine(ParentRoot.Path, Year.ToString(CultureInfo.InvariantCulture));

		public IList<MonthNode> Months
		{
			get
			{
				if (_months != null)
					return _monthsReadOnly;
				// Only folders numbered 1..12 are requested. Each result is wrapped in a MonthNode
				// that shares this year's exception log.
				var nums = ArchiveFolderTreeImpl.GetSortedNumericFolders(Path, MonthNode.MinAllowedMonth, MonthNode.MaxAllowedMonth);
				_months = new List<MonthNode>(nums.Count);
				foreach (var num in nums)
					_months.Add(new MonthNode(this, num, _exceptionLog));
				_monthsReadOnly = _months.AsReadOnly();
				return _monthsReadOnly;
			}
		}

		public MonthNode FindMonth(int month)
		{
			return Months.FirstOrDefault(monthsNode => monthsNode.Month == month);
		}

		public YearNode(ArchiveFolderTreeImpl parent, int year, IExceptionLog exceptionLog)
		{
			if (parent == null) throw new ArgumentNullException("parent");
			if (year < MinAllowedYear || year > MaxAllowedYear) throw new ArgumentOutOfRangeException("year");

			ParentRoot = parent;
			Year = year;

			_exceptionLog = exceptionLog;
		}

		public MonthNode AddMonth(int month)
		{
			// The backward scan keeps months ascending: with months 3 and 8 and a new month 5, it
			// passes 8, stops at 3 and inserts at index 1. A duplicate throws before the folder is
			// created.
			int index = Months.Count;
			while (index > 0)
			{
				if (Months[index - 1].Month < month)
					break;
				if (Months[index - 1].Month == month)
					throw new ApplicationException("Such month already exists: " + month);
				index--;
			}
			var result = new MonthNode(this, month, _exceptionLog);
			ArchiveFolderTreeImpl.CreateFolder(result.Path);
			_months.Insert(index, result);
			return result;
		}

		public void DeleteMonth(int month)
		{
			for (int i = 0; i < Months.Count; i++)
			{
				if (Months[i].Month == month)
				{
					ArchiveFolderTreeImpl.TryDeleteFolder(Months[i].Path, _exceptionLog);
					_months.RemoveAt(i);
					// When the last month is gone, the root is asked to delete this year as well.
					if (Months.Count == 0)
						ParentRoot.DeleteYear(Year);
					return;
				}
			}
			throw new ApplicationException("Month not found: " + month);
		}

		/// <summary>
		/// Discards the cached month list so that the next access to Months reloads it from disk.
		/// MonthNode objects handed out earlier are no longer part of the new list.
		/// </summary>
		public void CleanupMemory()
		{
			_months = null;
			_monthsReadOnly = null;
		}
	
	}
}
