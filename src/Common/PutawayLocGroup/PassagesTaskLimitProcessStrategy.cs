/*
 * Holds only the work context given to its constructor. No behaviour is defined on it here.
 */
namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using Quantum.Framework;
    using Quantum.Framework.Infrastructure;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

    /// <summary>
    /// 巷道任务数限制(有数量的限制)
    /// </summary>
    public class PassagesTaskLimitProcessStrategy
    {
        /// <summary>
        /// Kept for use by members of this class. None read it yet.
        /// </summary>
        private IWmsWorkContext unity;

        public PassagesTaskLimitProcessStrategy(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
