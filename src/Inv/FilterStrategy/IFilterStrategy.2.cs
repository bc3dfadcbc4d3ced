/*
 * Declares a strategy that takes an inventory list and returns a filtered list.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.FilterStrategy
{
    public interface IFilterStrategy
    {
        List<vinventory> Filter(List<vinventory> invs);
    }
}
