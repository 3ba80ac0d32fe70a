/*
 * Event data that carries one Feature, set once in the constructor and read-only afterwards.
 */
using System;

namespace Install.Bootstrapper
{
    public class FeatureEventArgs : EventArgs
    {
        public FeatureEventArgs(Feature feature)
        {
            Feature = feature;
        }

        public Feature Feature { get; private set; }
    }
}
