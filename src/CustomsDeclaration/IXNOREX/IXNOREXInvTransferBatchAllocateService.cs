/*
 * Reorders the inventory rows offered for allocation so that stock is used one external lot at a
 * time, and within a lot, location by location starting with the fewest pallets. The strategy
 * keeps state between calls: SetCacheLocationInfo supplies the location cache and SetCachePackInfo
 * works out units per pallet. Both must run before AllocateStrategyExcute, because the sort reads
 * locInfo and divides by palletQty, which starts at 0. AllocateStrategyExcute hands the list to
 * SortInvs, which calls SortLocLpnQty once per lot and once for the rows without a lot.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork;
using SCM.Contract.WMS7.DTO.Enum;
using SCM.Contract.WMS7.DTO.TrunkInfo;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inv;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.IXNOREX
{
    public class IXNOREXInvTransferBatchAllocateService : ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 公共仓储
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase crud;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public IXNOREXInvTransferBatchAllocateService(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase crud)
        {
            this.crud = crud;
        }

        /// <summary>
        /// 货主数据
        /// </summary>
        private CacheOwnerInfo ownerInfo;

        /// <summary>
        /// 货位缓存信息
        /// </summary>
        private CacheLocationData locInfo;
        
        private string skuPackId;
        private ISkuPackService packService;

        /// <summary>
        /// 件数系数
        /// </summary>
        private decimal packQty=0;

        /// <summary>
        /// These per-pallet factors and their product palletQty are set only by SetCachePackInfo;
        /// palletQty is the divisor that turns a location's quantity into pallets.
        /// </summary>
        private decimal palletTiQty;
        private decimal palletHiQty;
        private decimal palletQty;

        /// <summary>
        /// 调试日志
        /// </summary>
        /// <param name="tips">备注信息</param>
        /// <param name="detail">明细</param>
        /// <param name="data">数据</param>
        private void Debug(string tips, string data, inv_transfer_detail detail)
        {
            // The ?. lets detail be null, in which case the order and line ids in the message are
            // empty.
            LogEx.LogInfo(C.R("金之秋定制分配规则," + $"订单【{detail?.TRANSFER_ID}】行号【{detail?.LINE_ID}】【Tips】{tips}【DATA】{data}"));
        }

        /// <summary>
        /// 是否为存储区
        /// </summary>
        /// <param name="loc">货位</param>
        /// <returns>布尔</returns>
        private bool IsStorgeLoc(string loc)
        {
            var item = locInfo.GetLocation(loc);
            // A location missing from the cache counts as not a storage location.
            if (item == null)
            {
                return false;
            }

            return item.LOC_USAGE_SC == "StorageLoc";
        }

        private Dictionary<string,decimal> SortLocLpnQty(List<vinventory> invs)
        {
             //计算货位可分配托盘
            Dictionary<string, decimal> dict = new Dictionary<string, decimal>();
            // Rows are summed per LOC with a null AVAILABLE_QTY taken as 0, so each location gets
            // exactly one entry.
            var data = invs.GroupBy(p => p.LOC).ToDictionary(k => k.Key, v => v.Sum(s => s.AVAILABLE_QTY ?? 0));
            foreach (var map in data)
            {
                // Locations whose total is zero or less get no entry, so SortInvs leaves their
                // rows out of its result.
                if (map.Value<=0)
                {
                    continue;
                }
                var loc = locInfo.GetLocation(map.Key);
                var lpnNum = (loc != null && loc.MAX_LPN_QTY > 0) ? loc.MAX_LPN_QTY.GetValueOrDefault() : 1;// 货位拆分托盘数
                // Example: a total of 1500 with palletQty 600 and MAX_LPN_QTY 2 gives 1500 / 600 /
                // 2 = 1.25 pallets. A location with no positive MAX_LPN_QTY divides by 1.
                var pltNum = map.Value / palletQty / lpnNum;
                dict.Add(map.Key, pltNum);
            }

            // The locations are ranked by ascending pallet count, and OrderBy is stable, so ties
            // keep their grouping order.
            return dict.OrderBy(p => p.Value).ToDictionary(k => k.Key, v => v.Value);
        }

        public List<vinventory> SortInvs(List<vinventory> invs)
        {
            if (invs == null || !invs.Any())
            {
                // Null or empty input is returned as it is.
                return invs;
            }

            List<vinventory> listS = new List<vinventory>();
            var invs2 = invs.Where(p => !string.IsNullOrEmpty(p.EXTERNAL_LOT)).ToList();
            if (invs2!=null && invs2.Any())
            {
                // Sorting before grouping makes the lots come out in ascending EXTERNAL_LOT order.
                // Inside each lot, rows are appended location by location in the order from
                // SortLocLpnQty.
                foreach (var item in invs2.OrderBy(o => o.EXTERNAL_LOT).GroupBy(p => p.EXTERNAL_LOT).ToDictionary(k => k.Key, v => v.ToList()))
                {
                    foreach (var kv in SortLocLpnQty(item.Value))
                    {
                        listS.AddRange(item.Value.Where(p=>p.LOC==kv.Key).ToList());
                    }
                }
            }

            // Rows with no external lot come after all lotted rows and are ordered by location in
            // the same way.
            var invs3= invs.Where(p => string.IsNullOrEmpty(p.EXTERNAL_LOT)).ToList();
            if (invs3 != null && invs3.Any())
            {
                foreach (var kv in SortLocLpnQty(invs3))
                {
                    listS.AddRange(invs3.Where(p => p.LOC == kv.Key).ToList());
                }
            }

            return listS;
        }

        /// <summary>
        /// 设置货位信息缓存
        /// </summary>
        /// <param name="cacheLocationData">货位缓存</param>
        public void SetCacheLocationInfo(CacheLocationData cacheLocationData)
        {
            this.locInfo = cacheLocationData;
           
        }

        public void SetCachePackInfo(ISkuPackService packService,string packId)
        {
            packService.Init(packId);
            // A missing case pack, or a PACK_QTY that is not positive, falls back to 1. The
            // fallback to 1 keeps palletQty above zero.
            this.packQty = (packService.CasePack != null &&  packService.CasePack.PACK_QTY > 0) ? packService.CasePack.PACK_QTY ?? 0 : 1;
            var pack_detail4 = packService.GetPackDetail("4");
            // A missing pack detail or a non-positive factor becomes 1. Example: PACK_QTY 12,
            // PALLET_TI 10 and PALLET_HI 5 give palletQty 600.
            this.palletTiQty = pack_detail4?.PALLET_TI > 0 ? pack_detail4?.PALLET_TI ?? 0: 1;
            this.palletHiQty = pack_detail4?.PALLET_HI > 0 ? pack_detail4?.PALLET_HI ?? 0 : 1;
            palletQty = packQty * palletTiQty * palletHiQty;
        }

        /// <summary>
        /// 自定义分配库存: the stock in this customer's order (batch, then locations with the fewest pallets).
        /// </summary>
        public List<vinventory> AllocateStrategyExcute(List<vinventory> dataList, string allocateStrategyId, AllocateInvOptions options = null)
        {
            // The result holds the input rows in the new order, leaving out locations with no
            // positive available quantity.
            return SortInvs(dataList);
        }
    }
}
