/*
 * Extends the phase event data with a status code, an engine Result and a restart requirement for
 * the completed phase.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper
{
    public class PhaseCompletedEventArgs : PhaseBeginEventArgs
    {
        /// <summary>
        /// Result and restart default to None when a caller passes only the phase and status.
        /// </summary>
        public PhaseCompletedEventArgs(Phase phase, int status, Result result = Result.None, ApplyRestart restart = ApplyRestart.None)
            : base(phase)
	    {
            Status = status;
            Result = result;
            Restart = restart;
	    }

        public int Status { get; private set; }

        public Result Result { get; private set; }

        public ApplyRestart Restart { get; private set; }
    }
}
