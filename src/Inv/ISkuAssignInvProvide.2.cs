/*
 * Exposes an owner id and returns vinventory rows for a given sku id.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv
{
    public interface ISkuAssignInvProvide
    {
        string OwnerId { get; }

        List<vinventory> GetVinventories(string skuId);
    }
}
