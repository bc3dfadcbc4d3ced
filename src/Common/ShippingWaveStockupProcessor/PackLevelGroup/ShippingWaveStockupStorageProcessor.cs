/*
 * Stocks up whole pallets from storage locations. IsValid accepts a line only when HasSkuRep is
 * true, the template enables storage stock-up, and the distribute quantity covers at least one
 * positive pallet quantity; it then stores how many full pallets fit. GetValidInvs relies on that
 * count and takes at most that many storage rows holding exactly one pallet. Each resulting line
 * is marked "LPN".
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{ 
    public class ShippingWaveStockupStorageProcessor : ShippingWaveStockupAbstractProcessor
    {
        int lpnInvCount = 0;
        public ShippingWaveStockupStorageProcessor(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo, ISkuPackService skuPackService, Cache.CacheLocationData locationData, wave_template template
            , List<string> trackFields, Dictionary<string, decimal> lineIdMap)
              : base(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap) { }

        protected override List<vinventory> GetValidInvs(WaveOrderStockupDetail item, List<vinventory> invs)
        {
            return invs.Where(s => s.AVAILABLE_QTY > 0 && s.AVAILABLE_QTY == item.PALLET_QTY && IsStorgLoc(s.LOC)).Take(lpnInvCount).ToList();
        }

        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            if (!HasSkuRep)
            {
                return false;
            }
            var result = "Y".Equals(this.template.IS_STOCKUP_STORAGE) && item.DISTRIBUTE_QTY >= item.PALLET_QTY && item.PALLET_QTY > 0;
            if (result)
            {
                // Example: distribute 250 and pallet 100 give floor(2.5) = 2 rows. A null or zero
                // pallet quantity never reaches this line, because the checks above compare false
                // for it.
                this.lpnInvCount = (int)Math.Floor((item.DISTRIBUTE_QTY ?? 0) / (item.PALLET_QTY ?? 0));
            }
            return result;
        }
        protected override void SpecailGenerate(shipping_stockup_detail stockup, vinventory inv)
        {
            stockup.SSD_UDF1 = "LPN";
        }
    }
}
