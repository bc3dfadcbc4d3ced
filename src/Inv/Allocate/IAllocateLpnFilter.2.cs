/*
 * Returns a bool for a location and LPN id, given a list of vinventory rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.Allocate
{
    public interface IAllocateLpnFilter
    {
        bool IsCanAllocate(string loc, string lpnId, List<vinventory> invs);
    }
}
