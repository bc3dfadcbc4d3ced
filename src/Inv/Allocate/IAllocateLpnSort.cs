/*
 * Declares a strategy that takes a list of LPN inventory entries and returns them sorted.
 */
using System.Collections.Generic;
using Models = SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.Allocate
{
    /// <summary>
    /// 分配库存lpn排序
    /// </summary>
    public interface IAllocateLpnSort
    {
        List<AllocateLpnInvInfo> Sort(List<AllocateLpnInvInfo> lpnInvs);
    }
}
