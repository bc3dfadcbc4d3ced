/*
 * Caches carriers by CARRIER_ID and queries the repository only for ids not yet in the dictionary.
 */
using SCM.Contract.Common.IService;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;


namespace SCM.WMS7.Service.Common
{
    public class CacheTradePartner
    {
        private readonly IWmsWorkContext _unity;
        private readonly CrudRepositoryBase _crud;
        private Dictionary<string, carrier> _carrierDic;
        /// <summary>
        /// Empty or null ids return null without a query; an id the query does not find stays
        /// absent, so each later call for it queries again.
        /// </summary>
        public carrier GetCarrier(string carrierId)
        {
            if (string.IsNullOrEmpty(carrierId)) { return null; }
            if (!_carrierDic.ContainsKey(carrierId)) { AddCarrier(new List<string> { carrierId }); }

            return _carrierDic.ContainsKey(carrierId) ? _carrierDic[carrierId] : null;
        }
        private void AddCarrier(List<string> carrierIds)
        {
            // Fetches all given ids in one query; ids already present are skipped, so an existing
            // cache entry is never replaced.
            var carriers =  _crud.GetByQuery<carrier>(q => carrierIds.Contains(q.CARRIER_ID));
            foreach (var carrier in carriers)
            {
                if (!_carrierDic.ContainsKey(carrier.CARRIER_ID)) { _carrierDic.Add(carrier.CARRIER_ID, carrier); }
            }
        }
    }
}
