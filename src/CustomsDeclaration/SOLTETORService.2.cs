/*
 * Builds outbound detail lists for the customs declaration service. Each shipping order or pick
 * detail gets its SKU's rule quantity, and its open or picked quantity is split into whole
 * PICK_BOTTOMING_QTY units and a remainder. GetShippingOrderDetails and GetShippingPickDetails
 * share one pattern: they load every sku_rule row for the SKUs on the page into _skuRules, then
 * for each SKU set _skuId and _skuRule and call CheckSkuRule before reading SkuRule.
 * GetGroupShippingOrderDetails pages through GetShippingOrderDetails, merges rows per order,
 * location and SKU, and pages the merged result itself. StockupDetailGroup merges stockup rows in
 * a similar way but keeps lot attributes apart.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
    using DTO.Query;
    using Model.Models;
    using Service.Common;
    using Service.IService;
    using Service.Log;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.ClassEx;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    /// <summary>
    /// 报关接口服务
    /// </summary>
    /// <seealso cref="Quantum.FrameWorkCore.BaseClass.Service.BaseService" />
    /// <seealso cref="IYLLYService" />
    public partial class SOLTETORService : BaseService, IYLLYService
    {
        #region 出库

        /// <summary>
        /// 出库预捡货详情分组
        /// </summary>
        /// <param name="stockupDetails">备货单细分组</param>
        /// <returns></returns>
        private List<ShippingStockupDetailQueryDTOEx> StockupDetailGroup(List<ShippingStockupDetailQueryDTOEx> stockupDetails)
        {
            // SKU IDs are deduplicated so the sku lookup below runs as one query for all rows,
            // filtered to the current OwnerId.
            var skuIDs = stockupDetails.Select(n => n.SKU_ID).Distinct().ToList();

            var skus = _repo.GetByQuery<sku>(n => n.OWNER_ID == OwnerId && skuIDs.Contains(n.SKU_ID));

            // Rows merge only when order, location, SKU and all four lot attributes match.
            // Quantities are summed, while owner, pack, bottoming quantity and produce date come
            // from each group's first row. Every result gets the same _lpnId, and First on skus
            // throws if a SKU has no sku row for this owner. The list is sorted by LOT_ATTR04.
            return stockupDetails.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.LOC, n.SKU_ID, n.LOT_ATTR01, n.LOT_ATTR02, n.LOT_ATTR03, n.LOT_ATTR04 }).Select(g => new ShippingStockupDetailQueryDTOEx()
            {
                SHIPPING_ORDER_ID = g.Key.SHIPPING_ORDER_ID,
                LOC = g.Key.LOC,
                LPN_ID = _lpnId,
                SKU_ID = g.Key.SKU_ID,
                LOT_ATTR01 = g.Key.LOT_ATTR01,
                LOT_ATTR02 = g.Key.LOT_ATTR02,
                LOT_ATTR03 = g.Key.LOT_ATTR03,
                LOT_ATTR04 = g.Key.LOT_ATTR04,
                SKU_NAME = skus.First(n => n.SKU_ID == g.Key.SKU_ID).SKU_NAME,
                OWNER_ID = g.First().OWNER_ID,
                PACK_QTY = g.First().PACK_QTY,
                STOCKUP_QTY = g.Sum(n => n.STOCKUP_QTY),
                PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                ZERO_QTY = g.Sum(s => s.ZERO_QTY),
                PALLET_QTY = g.Sum(s => s.PALLET_QTY),
                AVAILABLE_QTY = g.Sum(s => s.AVAILABLE_QTY),
                PICK_BOTTOMING_QTY = g.First().PICK_BOTTOMING_QTY,
                PRODUCE_DATE = g.First().PRODUCE_DATE
            }).OrderBy(n => n.LOT_ATTR04).ToList();
        }

        /// <summary>
        /// 检查品主规则
        /// </summary>
        private void CheckSkuRule()
        {
            // The message uses OwnerId and _skuId, so _skuId must already name the SKU being
            // checked when this runs.
            if (SkuRule == null)
            {
                throw new BusinessException(string.Format(C.R("CustomsDeclaration_000246"), OwnerId, _skuId));
            }
        }

        /// <summary>
        /// 获取出库单明细
        /// </summary>
        /// <param name="searchParameters">搜索参数</param>
        /// <returns>
        /// 包含出库单明细的列表
        /// </returns>
        public List<ShippingOrderDetailQueryDTOEx> GetShippingOrderDetails(SearchParameters searchParameters)
        {
            var zero = 1;
            var details = SearchShippingDetails(searchParameters);
            var skuIds = details.Select(n => n.SKU_ID).Distinct().ToList();
            var result = new List<ShippingOrderDetailQueryDTOEx>();
            // Loaded once for all SKUs on this page and kept in the _skuRules field, which
            // GetShippingPickDetails also overwrites.
            _skuRules = _repo.GetByQuery<sku_rule>(n => n.OWNER_ID == OwnerId && skuIds.Contains(n.SKU_ID));
            // Grouping by SKU means the rule is looked up and checked once per SKU. A SKU without
            // a rule throws BusinessException, and no rows are returned.
            foreach (var group in details.GroupBy(n => n.SKU_ID))
            {
                _skuId = group.Key;
                _skuRule = _skuRules.FirstOrDefault(n => n.SKU_ID == _skuId);
                CheckSkuRule();

                foreach (var item in group)
                {
                    var data = new ShippingOrderDetailQueryDTOEx();
                    // Maps into a fresh object, then overwrites the three quantity fields below
                    // with values derived from the SKU rule.
                    data = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, ShippingOrderDetailQueryDTOEx>(item, data);

                    data.PICK_BOTTOMING_QTY = SkuRule.PICK_BOTTOMING_QTY;
                    // PALLET_QTY is the floor of the GetDecDivide result of the open quantity
                    // (ORDER_QTY reduced by PICKED_QTY and SHIPPED_QTY through GetDecReduce) and
                    // the rule's PICK_BOTTOMING_QTY.
                    data.PALLET_QTY = Math.Floor(CommonMethod.GetDecDivide(CommonMethod.GetDecReduce(item.ORDER_QTY, item.PICKED_QTY, item.SHIPPED_QTY), data.PICK_BOTTOMING_QTY));
                    // This remainder uses the same open quantity as PALLET_QTY, with SHIPPED_QTY
                    // subtracted. When PICK_BOTTOMING_QTY is 0 the divisor
                    // becomes 1, so the remainder is always 0 for whole quantities. Example:
                    // ORDER_QTY 25, PICKED_QTY 3, rule 10 gives ZERO_QTY 2.
                    data.ZERO_QTY = CommonMethod.GetDecReduce(item.ORDER_QTY, item.PICKED_QTY, item.SHIPPED_QTY) % (data.PICK_BOTTOMING_QTY == 0 ? zero : data.PICK_BOTTOMING_QTY);
                    result.Add(data);
                }
            }

            return result;
        }

        /// <summary>
        /// 获取出库单明细组数据
        /// </summary>
        /// <param name="searchParameters">搜索参数</param>
        /// <returns>
        /// 包含出库单明细组数据的列表
        /// </returns>
        public List<ShippingOrderDetailQueryDTOEx> GetGroupShippingOrderDetails(SearchParameters searchParameters)
        {
            // pageInfo is a separate object filled from the caller's paging, so it keeps the
            // requested CurrentPage while the loop below advances queryPageInfo.
            var pageInfo = new PageInfo();
            var queryPageInfo = searchParameters.PageInfo;
            DTO.AutoMapper.Extend(pageInfo, queryPageInfo);

            var data = new List<ShippingOrderDetailQueryDTOEx>();
            // Pulls every page from GetShippingOrderDetails and stops at the first page shorter
            // than PageSize. If the last page is full, one extra call is made.
            while (true)
            {
                var details = GetShippingOrderDetails(searchParameters);
                data.AddRange(details);
                if (details.Count < queryPageInfo.PageSize)
                {
                    break;
                }
                queryPageInfo.CurrentPage += 1;
            }
            // Merging ignores lot differences and sums quantities per order, location and SKU.
            // ZERO_QTY and PALLET_QTY are sums of per-row values, not recomputed from the summed
            // quantity. Example: ZERO_QTY 6 and 7 with a rule of 10 give ZERO_QTY 13.
            var result = data.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.LOC, n.SKU_ID }).Select(g => new ShippingOrderDetailQueryDTOEx()
            {
                SHIPPING_ORDER_ID = g.Key.SHIPPING_ORDER_ID,
                LOC = g.Key.LOC,
                SKU_ID = g.Key.SKU_ID,
                SKU_NAME = g.First().SKU_NAME,
                OWNER_ID = g.First().OWNER_ID,
                PACK_QTY = g.First().PACK_QTY,
                STOCKUP_QTY = g.Sum(n => n.STOCKUP_QTY),
                PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                ZERO_QTY = g.Sum(s => s.ZERO_QTY),
                PALLET_QTY = g.Sum(s => s.PALLET_QTY),
                ORDER_QTY = g.Sum(s => s.ORDER_QTY),
                PICK_BOTTOMING_QTY = g.First().PICK_BOTTOMING_QTY,
            }).OrderBy(n => n.LOC).ToList();
            // TotalCount counts merged groups, not source rows, and the caller's PageInfo is
            // replaced by pageInfo.
            pageInfo.TotalCount = result.Count;
            searchParameters.PageInfo = pageInfo;
            // Paging happens in memory over the merged list. Example: 45 groups with CurrentPage 2
            // and PageSize 20 skip 20 and return groups 21 to 40.
            return result.Skip((pageInfo.CurrentPage - 1) * pageInfo.PageSize).Take(pageInfo.PageSize).ToList();
        }

        /// <summary>
        /// 根据拣货单号获取拣货单明细列表
        /// </summary>
        /// <param name="searchParameters">搜索参数</param>
        /// <returns>
        /// 包含拣货单明细的列表
        /// </returns>
        public List<ShippingPickDetailQueryDTOEx> GetShippingPickDetails(SearchParameters searchParameters)
        {
            var zero = 1;
            var details = SearchShippingPickDetails(searchParameters);
            var skuIds = details.Select(n => n.SKU_ID).Distinct().ToList();
            var result = new List<ShippingPickDetailQueryDTOEx>();
            _skuRules = _repo.GetByQuery<sku_rule>(n => n.OWNER_ID == OwnerId && skuIds.Contains(n.SKU_ID));
            // Uses the same per-SKU rule lookup and check as GetShippingOrderDetails, replacing
            // _skuRules, _skuId and _skuRule.
            foreach (var group in details.GroupBy(n => n.SKU_ID))
            {
                _skuId = group.Key;
                _skuRule = _skuRules.FirstOrDefault(n => n.SKU_ID == _skuId);
                CheckSkuRule();

                foreach (var item in group)
                {
                    var data = new ShippingPickDetailQueryDTOEx();
                    data = WmsAutoMapper.Mapper.Map<shipping_pick_detail, ShippingPickDetailQueryDTOEx>(item, data);

                    data.PICK_BOTTOMING_QTY = SkuRule.PICK_BOTTOMING_QTY;
                    // Here the split uses PICKED_QTY alone, so it describes what was picked rather
                    // than what is still open.
                    data.PALLET_QTY = Math.Floor(CommonMethod.GetDecDivide(item.PICKED_QTY, data.PICK_BOTTOMING_QTY));
                    // zero is the fallback divisor of 1 when the rule quantity is 0. Example:
                    // PICKED_QTY 23 with a rule of 10 gives ZERO_QTY 3.
                    data.ZERO_QTY = item.PICKED_QTY % (data.PICK_BOTTOMING_QTY == 0 ? zero : data.PICK_BOTTOMING_QTY);
                    result.Add(data);
                }
            }

            return result;
        }

        #endregion
    }
}
