/*
 * Describes one package: its identity and state, the features it offers and those installed,
 * install details such as version, product code and per-machine scope, and its related operation
 * and tests.
 */
using System;
using System.Collections.Generic;
using Garvanex.Infrastructure.Setup;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper
{
    public class Package
    {
        /// <summary>
        /// Both feature lists start empty and have private setters, so callers fill them by adding
        /// items rather than replacing the lists.
        /// </summary>
        public Package()
        {
            Features = new List<Feature>();
            InstalledFeatures = new List<Feature>();
        }

        public string Id { get; set; }
        public PackageState State { get; set; }
        public IList<Feature> Features { get; private set; }
        public IList<Feature> InstalledFeatures { get; private set; }
        public string Name { get; set; }
        public bool IsInstallable { get; set; }
        public bool IsInstalled { get; set; }
        public Version InstalledVersion { get; set; }
        public string InstalledProductCode { get; set; }
        public bool InstalledPerMachine { get; set; }
        public RelatedOperation Operation { get; set; }
        public Type TestListType { get; set; }
        public IList<ITest> Tests { get; set; }
    }
}
