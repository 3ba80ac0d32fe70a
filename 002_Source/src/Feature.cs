/*
 * Holds one feature's identity, display data, size, detected and planned states, and its tests as
 * settable properties, with no logic of its own.
 */
using System;
using System.Collections.Generic;
using Garvanex.Infrastructure.Setup;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper
{
    public class Feature
    {
        public string Id { get; set; }
        public FeatureState DetectedState { get; set; }
        public FeatureState PlannedState { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public bool IsVisible { get; set; }
        public bool IsEditable { get; set; }
        public Type TestListType { get; set; }
        public IList<ITest> Tests { get; set; }
    }
}
