/*
 * Declares a provider exposing an owner id and returning inventory rows for a given SKU.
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
