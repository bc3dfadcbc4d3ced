/*
 * Two calls over a location, an LPN id and a shared AllocateLpnInvResult list: one returns a bool,
 * the other adds.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.Allocate
{
    public interface IAllocateLpnComplete
    {
        bool IsComplete(string loc, string lpnId, List<AllocateLpnInvResult> result);

        void AddResult(string loc, string lpnId, List<AllocateLpnInvResult> result);
    }
}
