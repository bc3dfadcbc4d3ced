/*
 * Declares a yes-or-no filter that decides from inventory rows whether an LPN at a location may be
 * allocated.
 */
using System.Collections.Generic;
using Models = SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.Allocate
{
    /// <summary>
    /// 分配库存lpn筛选
    /// </summary>
    public interface IAllocateLpnFilter
    {
        bool IsCanAllocate(string loc, string lpnId, System.Collections.Generic.List<Models.vinventory> invs);
    }
}
