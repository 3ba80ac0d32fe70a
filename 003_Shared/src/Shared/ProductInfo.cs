/*
 * Holds the product and vendor identity strings as compile-time constants. It also derives a
 * per-machine vendor data folder from two of them and lists the supported language tags.
 */
using System;
using System.IO;

namespace LPRService
{
    public static class ProductInfo
    {
        public const string CompanyName = "SelmeFen Inc";
        public const string ProductName = "Ralsavel License Plate Recognition";
        public const string Copyright = "Copyright © 2016-2017 SelmeFen Inc.";
        public const string WebsiteLocation = "http://www.ralsavel.com";
        public const string BundledDtkVersion = "3.0.191";
        public const string OemName = "Ralsavel";
        public const string SupportEmail = "support@ralsavel.com";
        public const string SalesEmail = "sales@ralsavel.com";
        public const string ServiceName = "Ralsavel License Plate Recognition service";
        public const string CkProductId = "";
        public const string DefaultExternalEventSourceTitle = "Ralsavel License Plate Recognition";

        public const string OldProductName = "Ralsavel LPR";
        public const string NewProductName = "Ralsavel LPR2";

        /// <summary>
        /// The path is rebuilt on every read from the common application data folder plus
        /// CompanyName and ProductName, so changing either constant changes where vendor data is
        /// stored.
        /// </summary>
        public static string VendorDataPath => Path.Combine
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            CompanyName,
            ProductName);

        /// <summary>
        /// This is a static array rather than a const, so its contents can be replaced at runtime;
        /// it starts with one culture tag.
        /// </summary>
        public static string[] Languages = new string[] { "en-US" };
    }
}
