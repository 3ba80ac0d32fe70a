// Stand-in for InstallHelpers (not served). License: the licence check stays in force, so no file ever loads as a
// valid licence. ClientTest: the graphics-device (DirectX 10, 256 MB) check, a plain device stand-in.
using System;
using System.IO;

namespace InstallHelpers
{
	public class License
	{
		public const int ERROR_FILE_NOT_FOUND = 2;
		public const int ERROR_INVALID_DATA = 13;

		public DateTime ExpirationDate { get; private set; }
		public DateTime EndOfSupportDate { get; private set; }
		public bool IsExpirationDateValid { get; private set; }
		public bool IsEndOfSupportDateValid { get; private set; }
		public bool IsGlobal { get; private set; }
		public int ChannelCount { get; private set; }

		/// <summary>Loads a licence file; 0 means a valid licence, which this stand-in never gives.</summary>
		public int Load(string path)
		{
			return File.Exists(path) ? ERROR_INVALID_DATA : ERROR_FILE_NOT_FOUND;
		}
	}

	public class ClientTest
	{
		/// <summary>There is no graphics device to query here: the plain device passes.</summary>
		public bool PerformTest() => true;
	}
}
