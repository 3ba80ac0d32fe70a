/*
 * Relays the bootstrapper's detect, plan, apply, progress, files-in-use and restart events to this
 * object's own subscribers through a synchronization context. The constructor subscribes to ten
 * engine events. Each handler either wraps the engine data into phase-begin, phase-complete or
 * progress arguments tagged with a phase, or forwards the original arguments unchanged. Every
 * raise goes through Send, which skips events that have no subscribers and hands the call to a
 * helper together with the stored context.
 */
using System;
using System.Threading;
using Garvanex.Infrastructure.Bindings;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper
{
    public class SynchronizedWixHandler
    {
        public BootstrapperApplication Bootstrapper { get; private set; }
        readonly SynchronizationContext _synchronizationContext;

        public SynchronizedWixHandler(BootstrapperApplication bootstrapper, SynchronizationContext synchronizationContext = null)
        {
            // When no context is passed, the one current on the constructing thread is captured,
            // and that is null if the thread has none.
            _synchronizationContext = synchronizationContext ?? SynchronizationContext.Current;
            Bootstrapper = bootstrapper;
            // These subscriptions are made once here and are never removed, so the bootstrapper
            // keeps this handler referenced for as long as it lives.
            this.Bootstrapper.DetectBegin += new EventHandler<DetectBeginEventArgs>(Bootstrapper_DetectBegin);
            this.Bootstrapper.DetectComplete += new EventHandler<DetectCompleteEventArgs>(Bootstrapper_DetectComplete);
            this.Bootstrapper.PlanBegin += new EventHandler<PlanBeginEventArgs>(Bootstrapper_PlanBegin);
            this.Bootstrapper.PlanComplete += new EventHandler<PlanCompleteEventArgs>(Bootstrapper_PlanComplete);
            this.Bootstrapper.ApplyBegin += new EventHandler<ApplyBeginEventArgs>(Bootstrapper_ApplyBegin);
            this.Bootstrapper.ApplyComplete += new EventHandler<ApplyCompleteEventArgs>(Bootstrapper_ApplyComplete);
            this.Bootstrapper.Progress += new EventHandler<ProgressEventArgs>(Bootstrapper_Progress);
            this.Bootstrapper.ExecuteProgress += new EventHandler<ExecuteProgressEventArgs>(Bootstrapper_ExecuteProgress);
            this.Bootstrapper.ExecuteFilesInUse += new EventHandler<ExecuteFilesInUseEventArgs>(Bootstrapper_ExecuteFilesInUse);
            this.Bootstrapper.RestartRequired += new EventHandler<RestartRequiredEventArgs>(Bootstrapper_RestartRequired);
        }

        public event EventHandler<PhaseBeginEventArgs> PhaseBegin;
        public event EventHandler<PhaseCompletedEventArgs> PhaseComplete;
        public event EventHandler<InstallProgressEventArgs> InstallProgress;
        public event EventHandler<ExecuteFilesInUseEventArgs> ExecuteFilesInUse;
        public event EventHandler<RestartRequiredEventArgs> RestartRequired;

        /// <summary>
        /// Execute progress and general progress both map to the same InstallProgress event with
        /// the current and overall percentages, so subscribers cannot tell the two sources apart.
        /// </summary>
        void Bootstrapper_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            Send(InstallProgress, new InstallProgressEventArgs(e.ProgressPercentage, e.OverallPercentage));
        }

        void Bootstrapper_Progress(object sender, ProgressEventArgs e)
        {
            Send(InstallProgress, new InstallProgressEventArgs(e.ProgressPercentage, e.OverallPercentage));
        }

        void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // Only the apply completion passes the result and restart values; detect and plan
            // completions pass just the status.
            Send(PhaseComplete, new PhaseCompletedEventArgs(Phase.Apply, e.Status,e.Result,e.Restart));
        }

        void Bootstrapper_ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            Send(PhaseBegin, new PhaseBeginEventArgs(Phase.Apply));
        }

        void Bootstrapper_DetectBegin(object sender, DetectBeginEventArgs e)
        {
            Send(PhaseBegin, new PhaseBeginEventArgs(Phase.Detect));
        }

        void Bootstrapper_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            Send(PhaseComplete, new PhaseCompletedEventArgs(Phase.Detect, e.Status));

        }

        void Bootstrapper_PlanBegin(object sender, PlanBeginEventArgs e)
        {
            Send(PhaseBegin, new PhaseBeginEventArgs(Phase.Plan));
        }
        void Bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            Send(PhaseComplete, new PhaseCompletedEventArgs(Phase.Plan, e.Status));
        }
        /// <summary>
        /// Files-in-use and restart-required arguments are forwarded as the same objects rather
        /// than copies, so subscribers see and can change the engine's own instances.
        /// </summary>
        void Bootstrapper_ExecuteFilesInUse(object sender, ExecuteFilesInUseEventArgs e)
        {
            Send(ExecuteFilesInUse, e);

        }
        void Bootstrapper_RestartRequired(object sender, RestartRequiredEventArgs e)
        {
            Send(RestartRequired, e);
        }

        /// <summary>
        /// The delegate is taken as a parameter, so the null check and the later invocation inside
        /// the lambda use the same subscriber list even if subscribers change in between.
        /// </summary>
        void Send<TEventArgs>(EventHandler<TEventArgs> handler, TEventArgs e)
        {
            if (handler == null)
                return;
            Garvanex.Infrastructure.Bindings.Helpers.Send(_synchronizationContext, () => handler(this, e));
        }
        void Post<TEventArgs>(EventHandler<TEventArgs> handler, TEventArgs e)
        {
            if (handler == null)
                return;
            Garvanex.Infrastructure.Bindings.Helpers.Post(_synchronizationContext, () => handler(this, e));
        }
    }
}
