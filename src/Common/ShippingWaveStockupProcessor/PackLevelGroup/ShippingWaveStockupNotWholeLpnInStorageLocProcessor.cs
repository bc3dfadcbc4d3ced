/*
 * Serves as the base for processors that pick from storage locations for SKUs without a
 * replenishment rule. IsValid accepts a line only when HasSkuRep is false, and Filter gives
 * subclasses the inventory in storage locations.
 */
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{
    public abstract class ShippingWaveStockupNotWholeLpnInStorageLocProcessor
        : ShippingWaveStockupAbstractProcessor
    {
        protected ShippingWaveStockupNotWholeLpnInStorageLocProcessor(CrudRepositoryBase repo
            , CacheOwnerInfo ownerInfo
            , ISkuPackService skuPackService
            , CacheLocationData locationData
            , wave_template template
            , List<string> trackFields
            , Dictionary<string, decimal> lineIdMap)
            : base(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap)
        {
        }

        protected IEnumerable<vinventory> Filter(List<vinventory> invs)
        {
            // The query is deferred, so subclasses can add their own conditions before
            // materializing it.
            return invs.Where(s =>
               IsStorgLoc(s.LOC));
        }

        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            return !HasSkuRep;
        }
    }
}
