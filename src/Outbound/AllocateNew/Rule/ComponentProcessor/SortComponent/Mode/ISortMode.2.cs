/*
 * Declares a sort mode that Init sets up from an inv_sort_component and that returns a list from
 * Sort when given a list of vinventory rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode
{
    public interface ISortMode
    {
        void Init(inv_sort_component component);

        List<vinventory> Sort(List<vinventory> invs);
    }
}
