/*
 * Declares a check on whether allocation by LPN is complete, alongside a way to record a result.
 */
using System.Collections.Generic;
using Models = SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.Allocate
{
    /// <summary>
    /// 分配库存lpn是否足够
    /// </summary>
    public interface IAllocateLpnComplete
    {
        /// <summary>
        /// IsComplete and AddResult both take the same location, LPN id and result list, so the
        /// caller's list carries the state between them.
        /// </summary>
        bool IsComplete(string loc, string lpnId, System.Collections.Generic.List<AllocateLpnInvResult> result);

        void AddResult(string loc, string lpnId, System.Collections.Generic.List<AllocateLpnInvResult> result);
    }
}
