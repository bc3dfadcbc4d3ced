/*
 * Sort takes a list of AllocateLpnInvInfo and returns a list.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.Allocate
{
    public interface IAllocateLpnSort
    {
        List<AllocateLpnInvInfo> Sort(List<AllocateLpnInvInfo> lpnInvs);
    }
}
