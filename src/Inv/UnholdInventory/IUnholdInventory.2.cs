/*
 * Declares a single HoldAvalilableQty method that maps an inventory list to an inventory list.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.UnholdInventory
{
    public interface IUnholdInventory
    {
        List<vinventory> HoldAvalilableQty(List<vinventory> invs);

    }
}
