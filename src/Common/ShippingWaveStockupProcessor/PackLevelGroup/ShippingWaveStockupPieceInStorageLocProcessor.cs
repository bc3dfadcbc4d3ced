/*
 * Picks inner packs or single pieces from storage locations for SKUs with no replenishment rule,
 * relying on the base Filter and IsValid. GetValidInvs keeps storage-location inventory with a
 * positive quantity, and GetPackDetail never returns a case pack.
 */
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{
    public class ShippingWaveStockupPieceInStorageLocProcessor
        : ShippingWaveStockupNotWholeLpnInStorageLocProcessor
    {
        public ShippingWaveStockupPieceInStorageLocProcessor(CrudRepositoryBase repo
            , CacheOwnerInfo ownerInfo
            , ISkuPackService skuPackService
            , CacheLocationData locationData
            , wave_template template
            , List<string> trackFields
            , Dictionary<string, decimal> lineIdMap)
            : base(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap)
        {
        }

        protected override List<vinventory> GetValidInvs(WaveOrderStockupDetail item, List<vinventory> invs)
        {
            // A null AVAILABLE_QTY fails the > 0 test and is dropped along with empty stock.
            return Filter(invs).Where(s =>
                s.AVAILABLE_QTY > 0
                ).ToList();
        }

        protected override pack_detail GetPackDetail(string packId, vinventory inv, decimal orderQty)
        {
            // Example with inner 6 and each 1: order 4 and available 20 give currQty 4; the inner
            // pack of 6 exceeds 4, so the each pack is returned. The result is null when neither
            // pack fits or exists.
            var currQty = Math.Min(orderQty, inv.AVAILABLE_QTY ?? 0);
            SkuPackService.Init(packId);
            if (SkuPackService.InnerPack != null && SkuPackService.InnerPack.PACK_QTY <= currQty)
            {
                return SkuPackService.InnerPack;
            }
            if (SkuPackService.EAPack != null && SkuPackService.EAPack.PACK_QTY <= currQty)
            {
                return SkuPackService.EAPack;
            }
            return null;
        }
    }
}
