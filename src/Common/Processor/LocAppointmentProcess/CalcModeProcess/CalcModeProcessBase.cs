/*
 * Reserves storage locations for a cached receipt. GetLocs groups the receipt details by SKU and
 * turns each group's expected quantity into a whole number of packs using the subclass's PackQty.
 * CalcSkuLocs then walks the put-away rule details in order, asks the suggestion service for
 * candidate locations and fills each one up to the capacity the subclass's GetLocMaxQtys reports.
 * locSkuQtyMap is reset on every GetLocs call and records what has already been placed, so later
 * SKUs in the same run see reduced capacity. skuPackService.Init has to run before PackQty is
 * read, because PackQty reads the pack that Init loaded.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.SuggestLoc;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.LocAppointmentProcess.CalcModeProcess
{
    public abstract partial class CalcModeProcessBase
    {
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;
        protected CacheReceiptRelatedData cacheReceiptData;
        protected ISkuPackService skuPackService;
      
        private PutawaySuggestLocService suggestLocService;
        /// <summary>
        /// Number of units in one pack for the subclass's mode; it is the divisor when a SKU's
        /// demand is turned into packs.
        /// </summary>
        protected abstract decimal PackQty { get; }

        /// <summary>
        /// 计算库位，并锁定生成
        /// </summary>
        /// <param name="ruleDetails"></param>
        /// <returns></returns>
        public List<string> GetLocs(List<putaway_rule_detail> ruleDetails)
        {
            var locs = new List<string>();
            // A new map for each call keeps capacity used in an earlier run from leaking in, while
            // all SKUs within this call share it.
            locSkuQtyMap = new Dictionary<string, decimal>();

            //建议库位指定返回数量
            suggestLocService.SetOptions(new SuggestLocOptions { SuggestLocQty = 100 });
            //按货品分组计算需求量(货品需求量/包装数)
            var skuGroups = cacheReceiptData.GetDetails().GroupBy(x => x.SKU_ID);
            foreach (var s in skuGroups)
            {
                // Only the first detail's PACK_ID and OWNER_ID are used for the whole SKU group.
                var item = s.First();
                //单品所需数量
                skuPackService.Init(item.PACK_ID);
                // Runs before the division below, so a zero pack quantity raises a business error
                // rather than a DivideByZeroException.
                CheckPackQtyMoreZero();
                // Rounds up so a partial pack still takes space. For example, an expected total of
                // 25 with PackQty 10 gives 2.5, which rounds up to 3.
                var needSkuQty = Math.Ceiling(s.Sum(x => x.EXPECTED_QTY).Value / PackQty);

                //建议库位需要的相关参数
                var request = new SuggestLocRequestDTO
                {
                    OwnerId = item.OWNER_ID,
                    SkuId = item.SKU_ID,
                    ReceiptId = cacheReceiptData.OrderId,
                };
                var skuLocs = CalcSkuLocs(needSkuQty, request, ruleDetails);
                locs.AddRange(skuLocs);
            }

            // The same location can be chosen for several SKUs, so duplicates are removed.
            return locs.Distinct().ToList();
        }

        /// <summary>
        /// 计算单个货品库位
        /// </summary>
        /// <param name="skuQty"></param>
        /// <param name="request"></param>
        /// <param name="ruleDetails"></param>
        /// <returns></returns>
        private List<string> CalcSkuLocs(decimal skuQty, SuggestLocRequestDTO request, List<putaway_rule_detail> ruleDetails)
        {
            var locs = new List<string>();

            // Rules are tried in list order, and a later rule is only asked when earlier rules
            // left quantity unplaced.
            foreach (var item in ruleDetails)
            {
                //计算 预约货位
                suggestLocService.SetRule(item);
                var suggestLocIds = suggestLocService.CalcSuggestLocIds(request);
                if (!suggestLocIds.Any())
                {
                    continue;
                }

                ///批量查询对应库位的最大值
                var loctaionMaxQtyMap = GetLocMaxQtys(suggestLocIds);
                foreach (var loc in loctaionMaxQtyMap)
                {
                    // Capacity still free in this run. For example, a maximum of 5 with 3 already
                    // assigned leaves 2.
                    var maxQty = loc.Value - locSkuQtyMap.GetValueOrDefault(loc.Key, Decimal.Zero);//库位最大量 - 本次已分配数量
                    if (maxQty <= decimal.Zero)
                    {
                        continue;
                    }

                    // Takes whatever fits. For example, a need of 3 with 2 free assigns 2 and
                    // leaves 1 for the next location.
                    var skuMaxQty = Math.Min(skuQty, maxQty);
                    skuQty -= skuMaxQty;
                    locs.Add(loc.Key);
                    if (locSkuQtyMap.ContainsKey(loc.Key))
                    {
                        locSkuQtyMap[loc.Key] += skuMaxQty;
                    }
                    else
                    {
                        locSkuQtyMap.Add(loc.Key, skuMaxQty);
                    }

                    //跳出循环
                    if (skuQty <= decimal.Zero)
                    {
                        break;
                    }
                }

                //找到所有的库位
                if (skuQty <= decimal.Zero)
                {
                    break;
                }
            }

            // Reached once every rule has been tried and demand is still left over. The exception
            // aborts the whole GetLocs call.
            if (skuQty > decimal.Zero)
            {
                throw new BusinessException(C.R("货品" + request.SkuId + "可用空货位不足"));
            }
            return locs;
        }

        /// <summary>
        /// 具体库位的最大数量
        /// </summary>
        /// <param name="locs"></param>
        /// <returns></returns>
        protected abstract Dictionary<string, decimal> GetLocMaxQtys(List<string> locs);

        /// <summary>
        /// 校验包装数量
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckPackQtyMoreZero()
        {
            if (PackQty <= decimal.Zero)
            {
                throw new BusinessException(C.R("包装维护有误,包装数量必须大于0"));
            }
        }

        /// <summary>
        /// 记录本次计算过程中库位使用的数量
        /// </summary>
        private Dictionary<string, decimal> locSkuQtyMap;
    }
}
