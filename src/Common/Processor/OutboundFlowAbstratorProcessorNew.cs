/*
 * Lets an outbound flow turn off Entity Framework change auto-detection for a run, then put the
 * saved setting back after commit.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;



namespace SCM.WMS7.Service.Common.Processor
{
    public abstract class OutboundFlowAbstratorProcessorNew : OutboundFlowAbstratorProcessor
    {
        /// <summary>
        /// Holds the auto-detect setting that Commit writes back.
        /// </summary>
        private bool autoDetect;
        protected OutboundFlowAbstratorProcessorNew(IWmsWorkContext unity) : base(unity)
        {
        }
        protected override void Reset()
        {
            base.Reset();
            autoDetect = unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled;
        }
        protected override void Commit(bool forceCommit = false)
        {
            base.Commit(forceCommit);
            // Restored only after the base commit has run.
            unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = autoDetect;
        }

        public new IOutboundFlowProcessor DisableDetect()
        {
            // Saved before disabling so that Commit restores the earlier setting instead of false.
            autoDetect = unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled;
            unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            return this;
        }
    }
}
