/*
 * Returns the folder where a frame taken at a given time should be stored, first deleting the
 * oldest hour folders until the drive holding the base path has enough free space. All tree access
 * goes through the ArchiveFolderTreeImpl built in the constructor, under one lock shared by setup
 * and path generation.
 */
using System;
using System.IO;

namespace LPRService
{
	public class ArchiveFolderTree: IFrameArchiveManager
	{
		private readonly IExceptionLog _exceptionLog;
		private readonly object _sync = new object();
		private readonly float _quota = 90.0F;
		private readonly string _basepath = @"C:\License Plate Recognition";
		private DriveInfo _currentDriveInfo;
		private ArchiveFolderTreeImpl _tree;

		public ArchiveFolderTree(string basepath, uint quota)
		{
			_basepath = basepath;
			_quota = quota;
			_exceptionLog = new ExceptionLogStub();
			FrameArchiveLocationChanged();
		}

		private void FrameArchiveLocationChanged()
		{
			lock (_sync)
			{
				_currentDriveInfo = GetDriveFromPath(_basepath);
				_tree = new ArchiveFolderTreeImpl(_basepath, _exceptionLog);
			}
		}

		public bool IsQuotaExceeded()
		{
			var drive = GetDriveFromPath(_basepath);
			// Free space is recomputed from the live drive on each call; with a quota of 90 the
			// quota counts as exceeded once free space drops below 10 percent.
			var pctFree = 100.0 * drive.TotalFreeSpace / drive.TotalSize;
			return pctFree < 100.0F - _quota;
		}

		public bool Disabled
		{
			get { return _tree.Disabled; }
		}

		private DriveInfo GetDriveFromPath(string path)
		{
			return new DriveInfo(Path.GetPathRoot(path));
		}

		// if returns:
		// path -> store new file here
		// null -> no free space
		public string GenerateFramePath(DateTime time)
		{
			lock (_sync)
			{
				if (_currentDriveInfo == null)
					return null;
	
				while (IsQuotaExceeded())
				{
					// remove old files
					var mintime = _tree.MinTime;
					if (mintime == DateTime.MaxValue)
						return null;
					else
					{
						var year = _tree.FindYear(mintime.Year);
						var month = year.FindMonth(mintime.Month);
						var day = month.FindDay(mintime.Day);
						// Each pass removes the oldest hour reported by MinTime; if that delete
						// fails, null is returned instead of looping again.
						if (!day.DeleteHour(mintime.Hour))
							return null;
					}
				}
	
				var hour = _tree.FindOrCreateHour(time);
				return hour.Path;
			}
		}
	}
}
