/*
 * Identifies the running Windows edition in three steps. It asks kernel32 for the OS version,
 * passes that version to GetProductInfo to get a numeric product type, and looks the number up in
 * a static table of code, symbolic name and description rows. Identify chains GetVersionEx,
 * GetProductInfo and Lookup in that order, while Lookup and Length only read the table. The table
 * is filled once when the class initializes and is only read afterwards. An unmatched code yields
 * an empty string rather than an error.
 */
using System;
using System.Runtime.InteropServices;

 public static class WIN_EDITIONS

{

    /// <summary>
    /// Each row holds three objects: the product type code as a boxed int, a symbolic name and a
    /// readable description. Lookup casts column 0 to int and columns 1 and 2 to string, so any
    /// added row must keep exactly these types or the cast throws. Rows are unordered and searched
    /// linearly, and the first row whose code matches wins. Several rows share a description such
    /// as Not supported.
    /// </summary>
    static object[][]  _editions = 
   {
         new object[] { 0x00000006, "PRODUCT_BUSINESS", "Business" },
         new object[] { 0x00000010, "PRODUCT_BUSINESS_N", "Business N" },
         new object[] { 0x00000012, "PRODUCT_CLUSTER_SERVER", "HPC Edition" },
         new object[] { 0x00000040, "PRODUCT_CLUSTER_SERVER_V", "Server Hyper Core V" },
         new object[] { 0x00000065, "PRODUCT_CORE", "Windows 8" },
         new object[] { 0x00000062, "PRODUCT_CORE_N", "Windows 8 N" },
         new object[] { 0x00000063, "PRODUCT_CORE_COUNTRYSPECIFIC", "Windows 8 China" },
         new object[] { 0x00000064, "PRODUCT_CORE_SINGLELANGUAGE", "Windows 8 Single Language" },
         new object[] { 0x00000050, "PRODUCT_DATACENTER_EVALUATION_SERVER", "Server Datacenter (evaluation installation)" },
         new object[] { 0x00000008, "PRODUCT_DATACENTER_SERVER", "Server Datacenter (full installation)" },
         new object[] { 0x0000000C, "PRODUCT_DATACENTER_SERVER_CORE", "Server Datacenter (core installation)" },
         new object[] { 0x00000027, "PRODUCT_DATACENTER_SERVER_CORE_V", "Server Datacenter without Hyper-V (core installation)" },
         new object[] { 0x00000025, "PRODUCT_DATACENTER_SERVER_V", "Server Datacenter without Hyper-V (full installation)" },
         new object[] { 0x00000004, "PRODUCT_ENTERPRISE", "Enterprise" },
         new object[] { 0x00000046, "PRODUCT_ENTERPRISE_E", "Not supported" },
         new object[] { 0x00000054, "PRODUCT_ENTERPRISE_N_EVALUATION", "Enterprise N (evaluation installation)" },
         new object[] { 0x0000001B, "PRODUCT_ENTERPRISE_N", "Enterprise N" },
         new object[] { 0x00000048, "PRODUCT_ENTERPRISE_EVALUATION", "Server Enterprise (evaluation installation)" },
         new object[] { 0x0000000A, "PRODUCT_ENTERPRISE_SERVER", "Server Enterprise (full installation)" },
         new object[] { 0x0000000E, "PRODUCT_ENTERPRISE_SERVER_CORE", "Server Enterprise (core installation)" },
         new object[] { 0x00000029, "PRODUCT_ENTERPRISE_SERVER_CORE_V", "Server Enterprise without Hyper-V (core installation)" },
         new object[] { 0x0000000F, "PRODUCT_ENTERPRISE_SERVER_IA64", "Server Enterprise for Itanium-based Systems" },
         new object[] { 0x00000026, "PRODUCT_ENTERPRISE_SERVER_V", "Server Enterprise without Hyper-V (full installation)" },
         new object[] { 0x0000003B, "PRODUCT_ESSENTIALBUSINESS_SERVER_MGMT", "Windows Essential Server Solution Management" },
         new object[] { 0x0000003C, "PRODUCT_ESSENTIALBUSINESS_SERVER_ADDL", "Windows Essential Server Solution Additional" },
         new object[] { 0x0000003D, "PRODUCT_ESSENTIALBUSINESS_SERVER_MGMTSVC", "Windows Essential Server Solution Management SVC" },
         new object[] { 0x0000003E, "PRODUCT_ESSENTIALBUSINESS_SERVER_ADDLSVC", "Windows Essential Server Solution Additional SVC" },
         new object[] { 0x00000002, "PRODUCT_HOME_BASIC", "Home Basic" },
         new object[] { 0x00000043, "PRODUCT_HOME_BASIC_E", "Not supported" },
         new object[] { 0x00000005, "PRODUCT_HOME_BASIC_N", "Home Basic N" },
         new object[] { 0x00000003, "PRODUCT_HOME_PREMIUM", "Home Premium" },
         new object[] { 0x00000044, "PRODUCT_HOME_PREMIUM_E", "Not supported" },
         new object[] { 0x0000001A, "PRODUCT_HOME_PREMIUM_N", "Home Premium N" },
         new object[] { 0x00000022, "PRODUCT_HOME_PREMIUM_SERVER", "Windows Home Server 2011" },
         new object[] { 0x00000013, "PRODUCT_HOME_SERVER", "Windows Storage Server 2008 R2 Essentials" },
         new object[] { 0x0000002A, "PRODUCT_HYPERV", "Microsoft Hyper-V Server" },
         new object[] { 0x0000001E, "PRODUCT_MEDIUMBUSINESS_SERVER_MANAGEMENT", "Windows Essential Business Server Management Server" },
         new object[] { 0x00000020, "PRODUCT_MEDIUMBUSINESS_SERVER_MESSAGING", "Windows Essential Business Server Messaging Server" },
         new object[] { 0x0000001F, "PRODUCT_MEDIUMBUSINESS_SERVER_SECURITY", "Windows Essential Business Server Security Server" },
         new object[] { 0x0000004C, "PRODUCT_MULTIPOINT_STANDARD_SERVER", "Windows MultiPoint Server Standard (full installation)" },
         new object[] { 0x0000004D, "PRODUCT_MULTIPOINT_PREMIUM_SERVER", "Windows MultiPoint Server Premium (full installation)" },
         new object[] { 0x00000030, "PRODUCT_PROFESSIONAL", "Professional" },
         new object[] { 0x00000045, "PRODUCT_PROFESSIONAL_E", "Not supported" },
         new object[] { 0x00000031, "PRODUCT_PROFESSIONAL_N", "Professional N" },
         new object[] { 0x00000067, "PRODUCT_PROFESSIONAL_WMC", "Professional with Media Center" },
         new object[] { 0x00000036, "PRODUCT_SB_SOLUTION_SERVER_EM", "Server For SB Solutions EM" },
         new object[] { 0x00000033, "PRODUCT_SERVER_FOR_SB_SOLUTIONS", "Server For SB Solutions" },
         new object[] { 0x00000037, "PRODUCT_SERVER_FOR_SB_SOLUTIONS_EM", "Server For SB Solutions EM" },
         new object[] { 0x00000018, "PRODUCT_SERVER_FOR_SMALLBUSINESS", "Windows Server 2008 for Windows Essential Server Solutions" },
         new object[] { 0x00000023, "PRODUCT_SERVER_FOR_SMALLBUSINESS_V", "Windows Server 2008 without Hyper-V for Windows Essential Server Solutions" },
         new object[] { 0x00000021, "PRODUCT_SERVER_FOUNDATION", "Server Foundation" },
         new object[] { 0x00000032, "PRODUCT_SB_SOLUTION_SERVER", "Windows Small Business Server 2011 Essentials" },
         new object[] { 0x00000009, "PRODUCT_SMALLBUSINESS_SERVER", "Windows Small Business Server" },
         new object[] { 0x00000019, "PRODUCT_SMALLBUSINESS_SERVER_PREMIUM", "Small Business Server Premium" },
         new object[] { 0x0000003F, "PRODUCT_SMALLBUSINESS_SERVER_PREMIUM_CORE", "Small Business Server Premium (core installation)" },
         new object[] { 0x00000038, "PRODUCT_SOLUTION_EMBEDDEDSERVER", "Windows MultiPoint Server" },
         new object[] { 0x0000004F, "PRODUCT_STANDARD_EVALUATION_SERVER", "Server Standard (evaluation installation)" },
         new object[] { 0x00000007, "PRODUCT_STANDARD_SERVER", "Server Standard" },
         new object[] { 0x0000000D, "PRODUCT_STANDARD_SERVER_CORE", "Server Standard (core installation)" },
         new object[] { 0x00000024, "PRODUCT_STANDARD_SERVER_V", "Server Standard without Hyper-V" },
         new object[] { 0x00000028, "PRODUCT_STANDARD_SERVER_CORE_V", "Server Standard without Hyper-V (core installation)" },
         new object[] { 0x00000034, "PRODUCT_STANDARD_SERVER_SOLUTIONS", "Server Solutions Premium" },
         new object[] { 0x00000035, "PRODUCT_STANDARD_SERVER_SOLUTIONS_CORE", "Server Solutions Premium (core installation)" },
         new object[] { 0x0000000B, "PRODUCT_STARTER", "Starter" },
         new object[] { 0x00000042, "PRODUCT_STARTER_E", "Not supported" },
         new object[] { 0x0000002F, "PRODUCT_STARTER_N", "Starter N" },
         new object[] { 0x00000017, "PRODUCT_STORAGE_ENTERPRISE_SERVER", "Storage Server Enterprise" },
         new object[] { 0x0000002E, "PRODUCT_STORAGE_ENTERPRISE_SERVER_CORE", "Storage Server Enterprise (core installation)" },
         new object[] { 0x00000014, "PRODUCT_STORAGE_EXPRESS_SERVER", "Storage Server Express" },
         new object[] { 0x0000002B, "PRODUCT_STORAGE_EXPRESS_SERVER_CORE", "Storage Server Express (core installation)" },
         new object[] { 0x00000060, "PRODUCT_STORAGE_STANDARD_EVALUATION_SERVER", "Storage Server Standard (evaluation installation)" },
         new object[] { 0x00000015, "PRODUCT_STORAGE_STANDARD_SERVER", "Storage Server Standard" },
         new object[] { 0x0000002C, "PRODUCT_STORAGE_STANDARD_SERVER_CORE", "Storage Server Standard (core installation)" },
         new object[] { 0x0000005F, "PRODUCT_STORAGE_WORKGROUP_EVALUATION_SERVER", "Storage Server Workgroup (evaluation installation)" },
         new object[] { 0x00000016, "PRODUCT_STORAGE_WORKGROUP_SERVER", "Storage Server Workgroup" },
         new object[] { 0x0000002D, "PRODUCT_STORAGE_WORKGROUP_SERVER_CORE", "Storage Server Workgroup (core installation)" },
         new object[] { 0x00000000, "PRODUCT_UNDEFINED", "An unknown product" },
         new object[] { 0x00000001, "PRODUCT_ULTIMATE", "Ultimate" },
         new object[] { 0x00000047, "PRODUCT_ULTIMATE_E", "Not supported" },
         new object[] { 0x0000001C, "PRODUCT_ULTIMATE_N", "Ultimate N" },
         new object[] { 0x00000011, "PRODUCT_WEB_SERVER", "Web Server (full installation)" }
    };


    
    /// <summary>
    /// Mirrors the native OSVERSIONINFOEX structure field by field. The default sequential layout
    /// means field order and types decide how the data is marshalled, so they must not be
    /// rearranged. szCSDVersion is marshalled as an inline 128-character buffer.
    /// </summary>
    public struct OsVersionInfoEx
    {
        // The OSVersionInfoSize field must be set to Marshal.SizeOf(typeof(OSVERSIONINFOEX))
        public int dwOSVersionInfoSize;
        /// <summary>
        /// Major and minor versions arrive unsigned, and both callers convert them to int before
        /// use.
        /// </summary>
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;

        // Maintenance string for PSS usage
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;

        /// <summary>
        /// The service pack numbers feed GetProductInfo in Identify and nSPVersion in OSHelpers.
        /// </summary>
        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public ushort wSuiteMask;
        /// <summary>
        /// wProductType and wReserved are single bytes to match the native layout. Narrowing or
        /// widening them would shift the measured size.
        /// </summary>
        public byte wProductType;
        public byte wReserved;
    }

    /// <summary>
    /// Returns false on failure, and both Identify and the OSHelpers constructor turn that into an
    /// exception. dwOSVersionInfoSize must be set before the call.
    /// </summary>
    [DllImport("kernel32")]
    public static extern bool GetVersionEx(ref OsVersionInfoEx osVersionInfoEx);

    /// <summary>
    /// Writes the product type code into pdwReturnedProductType, and that code is what Lookup
    /// searches the table for. Identify uses only this out value.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern bool GetProductInfo(
         int dwOSMajorVersion,
             int dwOSMinorVersion,
             int dwSpMajorVersion,
             int dwSpMinorVersion,
             out int pdwReturnedProductType);

    /// <summary>
    /// The row count of the table, used as Lookup's loop bound.
    /// </summary>
    public static int Length()
    {
        return _editions.Length;
    }

    /// <summary>
    /// Searches the table linearly. On a match it returns the symbolic name and description joined
    /// by one space. When no row has the code it returns an empty string, so an empty result means
    /// an unknown code.
    /// </summary>
    public static string Lookup(int id)
    {

        for (int j = 0; j < WIN_EDITIONS.Length(); j++)
        {
            if ((int)_editions[j][0] == id)
            {
                // found in table:  
                string pid = (string)_editions[j][1];
                string val = (string)_editions[j][2];
                // Example: code 0x00000030 matches the PRODUCT_PROFESSIONAL row and yields
                // "PRODUCT_PROFESSIONAL Professional".
                return string.Format("{0} {1}", pid, val);
            }
        }
        return string.Empty;
     }

    /// <summary>
    /// Queries the system on every call instead of caching. It throws if GetVersionEx fails, before
    /// GetProductInfo runs.
    /// </summary>
    public static string Identify()
    {

        OsVersionInfoEx osVersionInfo = new OsVersionInfoEx();
        // The size must be set before the call. Marshal.SizeOf measures the marshalled layout,
        // including the 128-character inline string.
        osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(osVersionInfo);
        if (!GetVersionEx(ref osVersionInfo))
        {
            throw new Exception("Could not determine OS Version");
        }

        int productType;
    
        // The uint version fields are cast to int for the native signature, and the ushort service
        // pack numbers widen to int implicitly.
        GetProductInfo((int)osVersionInfo.dwMajorVersion, (int)osVersionInfo.dwMinorVersion, osVersionInfo.wServicePackMajor, osVersionInfo.wServicePackMinor, out productType);

        // An empty string here means the returned code has no row in the table.
        return WIN_EDITIONS.Lookup(productType);
      }


   
}
