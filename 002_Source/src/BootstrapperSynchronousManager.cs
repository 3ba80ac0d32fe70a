/*
 * Turns the engine's asynchronous detect, plan and apply phases into blocking calls. Each call
 * resets one shared wait handle, subscribes a handler to the matching completion event, starts the
 * phase, blocks until that handler sets the handle, then unsubscribes; plan and apply completions
 * also store their status code.
 */
using System;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper
{
    public class BootstrapperSynchronousManager
    {
        private readonly BootstrapperApplication _bootstrapper;
        private readonly ManualResetEvent _waitHandle=new ManualResetEvent(false);
        public BootstrapperSynchronousManager(BootstrapperApplication bootstrapper)
        {
            _bootstrapper = bootstrapper;
        }

        /// <summary>
        /// Holds the status from the latest plan or apply completion; Detect leaves it unchanged,
        /// so after Detect it still shows the earlier value.
        /// </summary>
        public int Status { get; private set; }
        public void Detect()
        {
            // Resetting first stops a signal left over from an earlier phase from releasing the
            // wait at once.
            _waitHandle.Reset();
            // Subscribing before starting the phase means a completion raised straight away is
            // still caught.
            _bootstrapper.DetectComplete+=_bootstrapper_DetectComplete;
            _bootstrapper.Engine.Detect();
            _waitHandle.WaitOne();
            _bootstrapper.DetectComplete -= _bootstrapper_DetectComplete;

        }

        private void _bootstrapper_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            _waitHandle.Set();
        }

        public void Plan(LaunchAction action)
        {
            _waitHandle.Reset();
            _bootstrapper.PlanComplete += _bootstrapper_PlanComplete;
            _bootstrapper.Engine.Plan(action);
            _waitHandle.WaitOne();
            _bootstrapper.PlanComplete -= _bootstrapper_PlanComplete;
        }

        private void _bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            Status = e.Status;
            _waitHandle.Set();
        }

        public void Apply()
        {
            _waitHandle.Reset();
            _bootstrapper.ApplyComplete += _bootstrapper_ApplyComplete;
            _bootstrapper.Engine.Apply(IntPtr.Zero);
            _waitHandle.WaitOne();
            _bootstrapper.ApplyComplete -= _bootstrapper_ApplyComplete;
        }

        private void _bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            Status = e.Status;
            _waitHandle.Set();
        }
    }
}
