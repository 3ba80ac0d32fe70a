/*
 * Holds the shared pieces behind the OS pre-checks. A Test object reports its result through
 * Message and Passed, and OSHelpers reads the running Windows version through GetVersionEx.
 * supportedOS keeps a list of three-number TdigitVersion entries and answers either an exact-match
 * question with Lookup or a minimum-version question with NotOlder, which trusts the first entry
 * to be the lowest. TdigitVersion supplies the ordering both rely on, comparing its numbers from
 * left to right.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Install.Tests.Compatibility
{
    /// <summary>
    /// Action must be assigned before Run, since Run invokes it directly with this instance.
    /// </summary>
    public class Test
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool Passed { get; set; }

        public void Run()
        {
            Action(this);
        }

        public Action<Test> Action { get; set; }
    }


    public class OSHelpers
    {
        /// <summary>
        /// Reads the version once at construction, so an instance holds a snapshot. The size field
        /// is set first because GetVersionEx needs it, and a false return throws rather than
        /// leaving zero values.
        /// </summary>
        public OSHelpers() 
        {
            WIN_EDITIONS.OsVersionInfoEx osVersionInfo = new WIN_EDITIONS.OsVersionInfoEx();
            osVersionInfo.dwOSVersionInfoSize = System.Runtime.InteropServices.Marshal.SizeOf(osVersionInfo);
            if (!WIN_EDITIONS.GetVersionEx(ref osVersionInfo))
            {
                throw new Exception("Could not determine OS Version");
            }

            this.nMajorVersion = Convert.ToInt32(osVersionInfo.dwMajorVersion);
            this.nMinorVersion = Convert.ToInt32(osVersionInfo.dwMinorVersion);
            // The third value is the service pack major number, not the build number.
            this.nSPVersion = Convert.ToInt32(osVersionInfo.wServicePackMajor);
        }

        public int nMajorVersion { get; private set; }
        public int nMinorVersion { get; private set; }
        public int nSPVersion { get; private set; }
        public string  GetWinEdition() 
        { 
        	
        	return WIN_EDITIONS.Identify();
        }
    }

    /// <summary>
    /// Entries are in ascending order. This matters because NotOlder compares only against the
    /// first one, here (6,1,0).
    /// </summary>
    public class installerCompatOS: supportedOS
    {
        //Windows 7 and above
        public installerCompatOS()
        {
            base.Add(new List<TdigitVersion>
                        {
                            new TdigitVersion(6,1,0),   //Windows 7
                            new TdigitVersion(6,1,1), 
                            new TdigitVersion(6,2,0),   //Windows 8
                            new TdigitVersion(6,2,1), 
                            new TdigitVersion(6,2,2), 
                            new TdigitVersion(6,3,0),   //Windows 8.1
                            new TdigitVersion(6,3,1),
                            new TdigitVersion(6,3,2),
                            new TdigitVersion(10,0,0),  //Windows 10
                            new TdigitVersion(10,0,1), 
                            new TdigitVersion(10,0,2), 
                        }); 

        }
    }

    public class clientCompatOS: supportedOS
    {
        //Windows 7 and above
        public clientCompatOS()
        {
            base.Add(new List<TdigitVersion>
                        {
                            new TdigitVersion(6,1,0),   //Windows 7
                            new TdigitVersion(6,1,1), 
                            new TdigitVersion(6,2,0),   //Windows 8
                            new TdigitVersion(6,2,1), 
                            new TdigitVersion(6,2,2), 
                            new TdigitVersion(6,3,0),   //Windows 8.1
                            new TdigitVersion(6,3,1),
                            new TdigitVersion(6,3,2),
                            new TdigitVersion(10,0,0),  //Windows 10
                            new TdigitVersion(10,0,1), 
                            new TdigitVersion(10,0,2), 
                        }); 

        }
    }

    /// <summary>
    /// Starts at (6,2,0), so under NotOlder a version such as (6,1,1) compares lower and is
    /// rejected, while (6,3,0) passes.
    /// </summary>
    public class clientCompatServerOS: supportedOS
    {
        //WinServer2012 and above
        public clientCompatServerOS()
        {
            base.Add(new List<TdigitVersion>
                        {
                            new TdigitVersion(6,2,0), 
                            new TdigitVersion(6,2,1), 
                            new TdigitVersion(6,2,2), 
                            new TdigitVersion(6,3,0),
                            new TdigitVersion(6,3,1),
                            new TdigitVersion(6,3,2),
                            new TdigitVersion(10,0,0),
                            new TdigitVersion(10,0,1), 
                            new TdigitVersion(10,0,2), 
                            
                        }); 

        }
    }


    public class supportedOS
    {
        private List<TdigitVersion> _supportedList;
        public bool Lookup(TdigitVersion version)
        {

            // Linear scan for an exact three-number match. Duplicates are harmless, and an empty
            // list returns false.
            foreach (TdigitVersion supportedVersion in _supportedList)
            {
                if (supportedVersion.CompareTo(version) == 0)
                    return true;
            }

            return false;
        }

        public bool NotOlder(TdigitVersion version)
        {
            // True when the first entry is lower than or equal to the given version. Example:
            // first entry (6,1,0) against (10,0,0) gives major 6 < 10, so CompareTo returns -1 and
            // the result is true. The list needs at least one entry, or the index throws.
            if (_supportedList[0].CompareTo(version) == -1 || _supportedList[0].CompareTo(version) == 0)
                return true;

            return false;
        }

        public supportedOS()
        { 
            _supportedList = new List<TdigitVersion>();
        }

        ~supportedOS()
        {
            
        }

        /// <summary>
        /// Null is silently ignored, and any non-null argument that is not a TdigitVersion throws
        /// ArgumentException.
        /// </summary>
        public void Add(Object obj)
        {
            if (obj == null)
                return;

            TdigitVersion version = obj as TdigitVersion;
            if (version != null)
            {
                _supportedList.Add(version);
                return;
            }

            throw new ArgumentException("argument is not TdigitVersion");

        }

        /// <summary>
        /// Appends in the given order without sorting or removing duplicates, so the caller decides
        /// which entry NotOlder treats as the minimum.
        /// </summary>
        public void Add(List<TdigitVersion> versions)
        {
            if (versions == null)
                return;

             _supportedList.AddRange(versions);
        }


    }

    public class TdigitVersion : IComparable<object>
    {
        private int _nMajor;
        private int _nMinor;
        private int _nBuild;

        public TdigitVersion(int Major, int Minor, int Build)
        {
            _nMajor = Major;
            _nMinor = Minor;
            _nBuild = Build;

        }

        /// <summary>
        /// Returns a new list on each call, in major, minor, build order.
        /// </summary>
        public List<int> GetAs()
        {
            return new List<int>
            {
                _nMajor,
                _nMinor,
                _nBuild
            };
        }

        public int CompareTo(Object obj)
        {
            // Null sorts before any version.
            if (obj == null)
                return 1;

            TdigitVersion version = obj as TdigitVersion;
            if (version != null)
            {
                int[] tSelf = new int[3]{_nMajor,
                              _nMinor,
                              _nBuild};
                int[] tOther = new int[3] {version._nMajor,
                              version._nMinor,
                              version._nBuild};

                // Compares major, then minor, then build, stopping at the first difference.
                // Example: (6,2,0) against (6,1,2) has equal majors, then minor 2 > 1, so it
                // returns 1 without looking at the last number.
                for (var i=0; i<tSelf.Length; i++)
                {
                    int nSelf = tSelf[i];
                    int nOther = tOther[i];
                    if (nSelf == nOther)
                        continue;

                    // Equal values were skipped above, so the values differ here, and -1 means
                    // this version is the lower one.
                    return nSelf <= nOther ? -1 : 1;

                }
                return 0;
            }

            // A non-null object of another type throws ArgumentException.
            throw new ArgumentException("Object is not a TdigitVersion");

        }
    }
}
