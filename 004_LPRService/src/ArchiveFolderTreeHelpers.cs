/*
 * Provides two path utilities for the archive folder tree. The first checks whether a directory is
 * empty by calling the Win32 FindFirstFile, FindNextFile and FindClose functions directly, and it
 * stops at the first real entry instead of listing the whole directory. The second strips trailing
 * separators from a path but keeps a drive root intact. Neither one holds state, and the emptiness
 * check closes any native search handle it opens before returning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LPRService
{
	internal static class ArchiveFolderTreeHelpers
	{
		// http://www.pinvoke.net/default.aspx/kernel32/FindFirstFile.html?diff=y

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct WIN32_FIND_DATA
		{
			public uint dwFileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
			public uint nFileSizeHigh;
			public uint nFileSizeLow;
			public uint dwReserved0;
			public uint dwReserved1;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string cFileName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
			public string cAlternateFileName;
		}

		/// <summary>
		/// FindFirstFile reports failure with this handle value, not with zero.
		/// </summary>
		private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		private static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);
		[DllImport("kernel32.dll")]
		private static extern bool FindClose(IntPtr hFindFile);

		public static bool IsDirectoryEmptyFast(string path)
		{
			if (string.IsNullOrEmpty(path))
				throw new ArgumentNullException(path);
			if (!Directory.Exists(path))
				throw new DirectoryNotFoundException();

			// Turns the directory into a wildcard search so that its entries are listed rather
			// than the directory itself. For example, C:\a and C:\a\ both become C:\a\*.
			if (path.EndsWith(Path.DirectorySeparatorChar.ToString()))
				path += "*";
			else
				path = path + Path.DirectorySeparatorChar + "*";
			WIN32_FIND_DATA lpFindFileData;
			var hFindFile = FindFirstFile(path, out lpFindFileData);
			if (hFindFile == INVALID_HANDLE_VALUE)
				throw new ApplicationException("Failed to get directory first file", Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()));
			try
			{
				// found means that only the . and .. entries have been seen so far. It turns false
				// at the first other name, which ends the loop, so a directory holding one file
				// returns false after at most three entries.
				bool found = true;
				do
				{
					if (lpFindFileData.cFileName != "." && lpFindFileData.cFileName != "..")
						found = false;
				} while (found && FindNextFile(hFindFile, out lpFindFileData));
				return found;
			}
			finally
			{
				// Runs on both the return and an exception path, so the search handle is released
				// either way.
				FindClose(hFindFile);
			}
		}

		// if path = c:\somefolder\ => c:\somefolder
		public static string RemoveTrailingDirectorySeparator(string path)
		{
			// A path with no separator at all, such as c:, is returned unchanged.
			var firstSeparatorIndex = path.IndexOf(Path.DirectorySeparatorChar);
			if (firstSeparatorIndex < 0)
				return path; // not even a drive letter

			// index of first char from the right that does not equal DirectorySeparator
			var lastNonSeparatorIndex = path.Length - 1;
			for (; lastNonSeparatorIndex >= 0; lastNonSeparatorIndex--)
				if (path[lastNonSeparatorIndex] != Path.DirectorySeparatorChar)
					break;

			// at least a driveletter - cannot remove
			if (lastNonSeparatorIndex + 1 == firstSeparatorIndex)
				return path.Substring(0, lastNonSeparatorIndex + 2);
			
			// Removes the trailing run of separators: c:\somefolder\\ has its last letter at index
			// 12, so 13 characters are kept. When the run begins at the first separator, as in
			// c:\\ (last non-separator at 1, first separator at 2), the branch above keeps one
			// separator and returns c:\. A path made only of separators comes back as a single
			// separator.
			return lastNonSeparatorIndex < path.Length - 1 ? path.Substring(0, lastNonSeparatorIndex + 1) : path;
		}
	}
}
