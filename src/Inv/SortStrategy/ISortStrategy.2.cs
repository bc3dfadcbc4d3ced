/*
 * Declares a strategy that takes an inventory list and returns a sorted list.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.SortStrategy
{
    public interface ISortStrategy
    {
        List<vinventory> Sort(List<vinventory> invs);
    }
}
