/*
 * Event data holding two integer percentages, ProgressPercentage and OverallProgressPercentage,
 * which are set only through the constructor; any int is accepted.
 */
using System;

namespace Install.Bootstrapper
{
    public class InstallProgressEventArgs : EventArgs
    {
        public InstallProgressEventArgs(int progressPercentage, int overallProgressPercentage)
	    {
            ProgressPercentage = progressPercentage;
            OverallProgressPercentage = overallProgressPercentage;
	    }

        public int ProgressPercentage { get; private set; }

        public int OverallProgressPercentage { get; private set; }
    }
}
