using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// Stock per location for one owner and SKU; call Init before reading.
    /// </summary>
    public interface ISkuReplenishmentInvRelatedData
    {
        void Init(string ownerId, string skuId);
        decimal GetLocInv(string loc);
        /// <summary>
        /// Returns a map from location to quantity, limited by location usage or by location group.
        /// </summary>
        Dictionary<string, decimal> GetLocInvs(string locUsage);
        Dictionary<string, decimal> GetLocInvsByLocGroup(String locGroup);
    }
}
