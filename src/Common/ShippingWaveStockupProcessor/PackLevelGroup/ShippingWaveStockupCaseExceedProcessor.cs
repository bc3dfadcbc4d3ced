/*
 * Stocks up whole cases for demands whose pack has a case level. The case pack is chosen only when
 * one full case fits both the outstanding line quantity and the row's stock, whatever the location
 * usage. SetCaseProcessor stores a ShippingWaveStockupCaseProcessor and registers it through the
 * inherited SetExceedProcessor.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{
    /// <summary>
    /// 需求是整包装，库存是件,这时候整箱拣选的处理
    /// </summary>
    public class ShippingWaveStockupCaseExceedProcessor : ShippingWaveStockupExceedBaseProcessor
    {
        private ShippingWaveStockupCaseProcessor caseProcessor;

        public ShippingWaveStockupCaseExceedProcessor(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo, ISkuPackService skuPackService,CacheLocationData locationData, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap) :
            base(repo, ownerInfo, skuPackService,locationData, template, trackFields,lineIdMap)
        {

        }

        public void SetCaseProcessor(ShippingWaveStockupCaseProcessor caseProcessor)
        {
            this.caseProcessor = caseProcessor;
            //箱库不足的情况由备货件处理器来处理
            this.SetExceedProcessor(this.caseProcessor);
        }

        /// <summary>
        /// Adds to the base check that the pack defines a case level; demands without one produce
        /// no records here.
        /// </summary>
        protected override bool IsValid(WaveOrderStockupDetail item)
        {
            if (base.IsValid(item))
            {
                this.SkuPackService.Init(item.PACK_ID);
                if (this.SkuPackService.CasePack != null)
                {
                    return true;
                }
            }

            return false;
        }

        protected override bool IsValidInv(WaveOrderStockupDetail item, vinventory inv)
        {
            this.SkuPackService.Init(item.PACK_ID);
            // Requires at least one full case in the row; e.g. with a case of 12, a row with 11
            // available fails.
            return inv.AVAILABLE_QTY >= this.SkuPackService.CasePack.PACK_QTY.Value;
        }

        /// <summary>
        /// Unlike the base version, location usage is ignored. Example: case 12, outstanding 30,
        /// available 8 gives min 8, so null is returned and Build drops the row.
        /// </summary>
        protected override pack_detail GetPackDetail(string packId, vinventory inv, decimal orderQty)
        {
            //待分配数量
            var orderOrAvailableMinQty = Math.Min(orderQty, inv.AVAILABLE_QTY ?? 0);

            this.SkuPackService.Init(packId);

            if (this.SkuPackService.CasePack != null && this.SkuPackService.CasePack.PACK_QTY <= orderOrAvailableMinQty) return this.SkuPackService.CasePack;

            return null;
        }
    }
}
