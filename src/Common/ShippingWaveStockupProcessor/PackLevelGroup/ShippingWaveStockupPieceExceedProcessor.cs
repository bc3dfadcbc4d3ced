/*
 * Acts as an exceed processor whose target location and replenishment rule come from a piece
 * processor, and it chooses the largest pack level that fits. SetPieceProcessor must be called
 * before use, because the base reads ToLocs and GetSkuRep from that processor.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{
    public class ShippingWaveStockupPieceExceedProcessor
        : ShippingWaveStockupExceedBaseProcessor
    {
        public ShippingWaveStockupPieceExceedProcessor(CrudRepositoryBase repo
            , CacheOwnerInfo ownerInfo
            , ISkuPackService skuPackService
            , CacheLocationData locationData
            , wave_template template
            , List<string> trackFields
            , Dictionary<string, decimal> lineIdMap)
            : base(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap)
        {
        }

        public void SetPieceProcessor(ShippingWaveStockupPieceProcessor pieceProcessor)
        {
            // The piece processor becomes the IExceedLocProcess, so ExceedLoc is its first
            // to-location.
            SetExceedProcessor(pieceProcessor);
        }

        protected override pack_detail GetPackDetail(string packId, vinventory inv, decimal orderQty)
        {
            // Case, then inner, then each pack is tried. Example with case 24, inner 6 and each 1:
            // order 10 and available 50 give currQty 10, so the inner pack is returned. The result
            // is null when no pack exists or none fits currQty.
            var currQty = Math.Min(orderQty, inv.AVAILABLE_QTY ?? 0);
            SkuPackService.Init(packId);
            if (SkuPackService.CasePack != null && SkuPackService.CasePack.PACK_QTY <= currQty)
            {
                return SkuPackService.CasePack;
            }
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
