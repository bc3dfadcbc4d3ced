/*
 * Stocks up whole cases from storage-location inventory. Rows pass through the inherited Filter
 * and are kept only if each holds at least one full case. The pack chosen for a row is always the
 * case pack.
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
    /// 整箱的备货量大于Case查但小于Pack的数量
    /// 备货需求是Case 那么出库和库存原子只有Case, 那这里就是整箱的肯定在库位类型是StorageLoc
    /// </summary>
    public class ShippingWaveStockupCaseInStorageLocProcessor : ShippingWaveStockupNotWholeLpnInStorageLocProcessor
    {
        public ShippingWaveStockupCaseInStorageLocProcessor(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo, ISkuPackService skuPackService,CacheLocationData locationData, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap) :
            base(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap)
        {
        }

        /// <summary>
        /// CasePack is read directly, so the pack must define a case level; e.g. with a case of 6,
        /// rows of 4, 6 and 13 keep only 6 and 13, and rows in different locations can each supply
        /// cases.
        /// </summary>
        protected override List<vinventory> GetValidInvs(WaveOrderStockupDetail item, List<vinventory> invs)
        {
            //CASE
            //注意这里根据件数判断是可以跨库位的情况，是不同与整包装数量全部在一个库位,这样的整件在SKU维度，只能选取一个


            this.SkuPackService.Init(item.PACK_ID);
            var caseQty = this.SkuPackService.CasePack.PACK_QTY.Value;


            var results = this.Filter(invs).Where(s => s.AVAILABLE_QTY >= caseQty);

            return results.ToList();
        }

        /// <summary>
        /// The case pack is returned only when it fits both outstanding and available quantity;
        /// location usage is not checked.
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
