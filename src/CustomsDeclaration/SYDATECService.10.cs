/*
 * Adds two features to SYDATECService: quick picking for consolidated shipping orders, and
 * cancelling received goods by carton. SearchOrderStockups loads an order's unfinished stockup
 * detail rows and groups them by owner, SKU, location and lot attributes. It orders the groups by
 * each location's numeric logical key and uses GoSkipProcessor to pick one location, whose groups
 * it returns. The two confirm methods initialise a data-process object with the scanned values and
 * register it on ShippingOrderStockupConfirmAppService, all before ManualStockupConfirm runs.
 * CancelReceiving picks receipt history rows and groups them by outer case and, where present, by
 * inner box. Each group is cancelled through CancelReceving in its own child container, and
 * per-case outcomes are collected instead of stopping at the first failure.
 */
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.DO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration.SYDATEC;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 口岸项目自定义程序
    /// </summary>
    public partial class SYDATECService
    {
        #region 订单集运快速拣货
        /// <summary>
        /// 拣货，主要用于订单集运快速拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="loc"></param>
        /// <param name="skipSetting"></param>
        /// <returns></returns>
        public List<ShippingOrderSkuStockupDTO> SearchOrderStockups(string shippingOrderId, string loc, GoSkipSetting skipSetting)
        {
            // Only New and PartStockup rows count as open work, so lines already fully stocked up
            // are left out of the pick list.
            var uncompletedStockupStatus = new List<int> { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            var q = _repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && uncompletedStockupStatus.Contains(n.STOCKUP_STATUS_SC), true);
            if (!string.IsNullOrEmpty(loc))
            {
                // If a location is given but no open row of the order sits there, the result is
                // empty; there is no fallback to other locations.
                if (!q.Where(n => n.LOC == loc).Any())
                {
                    return new List<ShippingOrderSkuStockupDTO>();
                }
                // A given location replaces the caller's skip setting with a Position condition
                // LOC = loc, so the skip processor later settles on that location.
                skipSetting = new GoSkipSetting
                {
                    Position = new QueryModel
                    {
                        Items = new List<ConditionItem>
                        {
                            new ConditionItem
                            {
                                Field="LOC",
                                Method=QueryMethod.Equal,
                                Value=loc
                            }
                        }
                    }
                };
            }
            var list = q.ToList();
            // Returns early on an empty list, before any cache lookup or grouping work.
            if (StringHelper.IsEmpty(list))
            {
                return new List<ShippingOrderSkuStockupDTO>();
            }
            // The deferred query passed here filters only by order and skipSetting.Position, not
            // by stockup status, so it can match rows that are already completed; it runs only if
            // FillCompletedItem invokes it.
            list.FillCompletedItem(skipSetting, () => _repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true).Where(skipSetting.Position).FirstOrDefault());

            var cacheLocationData = unity.Resolve<CacheLocationData>();
            var locIds = list.Select(x => x.LOC).Distinct().ToList();
            // The ids are registered with the location cache before GetLocations is called with
            // the same list.
            cacheLocationData.RegisterIds(locIds);
            // Maps each location to its PK_LOGICAL_LOC as a number used for pick order. A missing
            // or non-numeric value becomes int.MaxValue and sorts after every numbered location:
            // "12" gives 12, while "A3" gives int.MaxValue. ToDictionary throws if the cache
            // returns the same LOC twice.
            var locs = cacheLocationData.GetLocations(locIds).ToDictionary(n => n.LOC, n =>
            {
                int val = 0;
                if (!string.IsNullOrEmpty(n.PK_LOGICAL_LOC) && int.TryParse(n.PK_LOGICAL_LOC, out val))
                {
                    return val;
                }
                return int.MaxValue;
            });

            // Empty lot strings are turned into null in the key, so rows holding "" and null in
            // the same attribute fall into one group. SKU_NAME and the UOM fields come from the
            // group's first row, and summed quantities that are null become 0.
            var query = list
                    .GroupBy(o => new
                    {
                        o.OWNER_ID,
                        o.SKU_ID,
                        o.LOC,
                        LOT_ATTR01 = string.IsNullOrEmpty(o.LOT_ATTR01) ? null : o.LOT_ATTR01,
                        LOT_ATTR02 = string.IsNullOrEmpty(o.LOT_ATTR02) ? null : o.LOT_ATTR02,
                        LOT_ATTR03 = string.IsNullOrEmpty(o.LOT_ATTR03) ? null : o.LOT_ATTR03,
                        LOT_ATTR04 = string.IsNullOrEmpty(o.LOT_ATTR04) ? null : o.LOT_ATTR04,
                        LOT_ATTR05 = string.IsNullOrEmpty(o.LOT_ATTR05) ? null : o.LOT_ATTR05,
                        LOT_ATTR06 = string.IsNullOrEmpty(o.LOT_ATTR06) ? null : o.LOT_ATTR06,
                        LOT_ATTR07 = string.IsNullOrEmpty(o.LOT_ATTR07) ? null : o.LOT_ATTR07,
                        LOT_ATTR08 = string.IsNullOrEmpty(o.LOT_ATTR08) ? null : o.LOT_ATTR08,
                        LOT_ATTR09 = string.IsNullOrEmpty(o.LOT_ATTR09) ? null : o.LOT_ATTR09,
                        LOT_ATTR10 = string.IsNullOrEmpty(o.LOT_ATTR10) ? null : o.LOT_ATTR10,
                        LOT_ATTR11 = string.IsNullOrEmpty(o.LOT_ATTR11) ? null : o.LOT_ATTR11,
                        LOT_ATTR12 = string.IsNullOrEmpty(o.LOT_ATTR12) ? null : o.LOT_ATTR12,
                        LOT_ATTR13 = string.IsNullOrEmpty(o.LOT_ATTR13) ? null : o.LOT_ATTR13,
                        LOT_ATTR14 = string.IsNullOrEmpty(o.LOT_ATTR14) ? null : o.LOT_ATTR14,
                        LOT_ATTR15 = string.IsNullOrEmpty(o.LOT_ATTR15) ? null : o.LOT_ATTR15,
                        EXTERNAL_LOT = string.IsNullOrEmpty(o.EXTERNAL_LOT) ? null : o.EXTERNAL_LOT,
                        SKU_PROPERTY = string.IsNullOrEmpty(o.SKU_PROPERTY) ? null : o.SKU_PROPERTY,
                        o.PRODUCE_DATE,
                        o.EXPIRE_DATE
                    },
                    (n, g) => new ShippingOrderSkuStockupDTO
                    {
                        SHIPPING_ORDER_ID = shippingOrderId,
                        SKU_ID = n.SKU_ID,
                        SKU_NAME = g.First().SKU_NAME,
                        UOM_ID = g.First().UOM_ID,
                        EA_UOM_ID = g.First().EA_UOM_ID,
                        LOC = n.LOC,
                        LOT = new LotAttributeEditDTO 
                        {
                            LOT_ATTR01 = n.LOT_ATTR01,
                            LOT_ATTR02 = n.LOT_ATTR02,
                            LOT_ATTR03 = n.LOT_ATTR03,
                            LOT_ATTR04 = n.LOT_ATTR04,
                            LOT_ATTR05 = n.LOT_ATTR05,
                            LOT_ATTR06 = n.LOT_ATTR06,
                            LOT_ATTR07 = n.LOT_ATTR07,
                            LOT_ATTR08 = n.LOT_ATTR08,
                            LOT_ATTR09 = n.LOT_ATTR09,
                            LOT_ATTR10 = n.LOT_ATTR10,
                            LOT_ATTR11 = n.LOT_ATTR11,
                            LOT_ATTR12 = n.LOT_ATTR12,
                            LOT_ATTR13 = n.LOT_ATTR13,
                            LOT_ATTR14 = n.LOT_ATTR14,
                            LOT_ATTR15 = n.LOT_ATTR15,
                            EXTERNAL_LOT = n.EXTERNAL_LOT,
                            SKU_PROPERTY = n.SKU_PROPERTY,
                            PRODUCE_DATE = n.PRODUCE_DATE,
                            EXPIRE_DATE = n.EXPIRE_DATE
                        },
                        STOCKUP_QTY = g.Sum(m => m.STOCKUP_QTY)??0,
                        PICKED_QTY = g.Sum(m => m.PICKED_QTY) ?? 0
                    })
                    .Sort("LOC", locs)
                    .ThenBy(n => n.LOC).ThenBy(n => n.SKU_ID);
            var stockups = query.ToList();
            foreach (var item in stockups)
            {
                // Unpicked quantity is stockup minus picked, floored at zero. For example, 10
                // stocked up and 12 picked gives 0, so the item counts as completed.
                item.UNPICKED_QTY = item.STOCKUP_QTY - item.PICKED_QTY;
                if (item.UNPICKED_QTY<0)
                {
                    item.UNPICKED_QTY = 0;
                }
                item.IsCompleted = item.UNPICKED_QTY == 0;
            }
            // CalcSkipIndex chooses a position in the sorted list. Only the rows at that
            // position's location are returned, so each call yields at most one location.
            int skipIndex = new GoSkipProcessor<ShippingOrderSkuStockupDTO>().CalcSkipIndex(stockups, skipSetting);
            if (skipIndex >= 0 && skipIndex < stockups.Count)
            {
                // Every group at the chosen location is returned, including completed ones.
                loc = stockups[skipIndex].LOC;
                return stockups.Where(n => n.LOC == loc).ToList();
            }
            //数据为空了
            return new List<ShippingOrderSkuStockupDTO>();
        }
        /// <summary>
        /// 按货箱标识号拣货确认
        /// </summary>
        /// <param name="shippingOrderId">拣货单号</param>
        /// <param name="skuId"></param>
        /// <param name="lot">批次属性</param>
        /// <param name="loc"></param>
        /// <param name="lpnId">标识号</param>
        /// <param name="udf">自定义栏位</param>
        public void StockupConfirmByLpn(string shippingOrderId, string skuId, LotAttributeEditDTO lot, string loc, string lpnId,
            UDFSettingDTO udf)
        {
            // The data process must be initialised and passed to both setters before
            // ManualStockupConfirm, because the app service uses it during confirmation.
            var appService = unity.Resolve<ShippingOrderStockupConfirmAppService>();
            var dataProcess = unity.Resolve<StockupPickByLpnGenerateDataProcess>();
            dataProcess.Init(shippingOrderId, skuId, lot, loc, lpnId, udf);
            appService.SetGenerateShippingStockup(dataProcess);
            appService.SetShippingStockupDetailExtra(dataProcess);
            appService.ManualStockupConfirm(shippingOrderId, skuId);
        }
        /// <summary>
        /// 按外箱箱号拣货确认
        /// </summary>
        /// <param name="shippingOrderId">拣货单号</param>
        /// <param name="skuId"></param>
        /// <param name="lot">批次属性</param>
        /// <param name="loc"></param>
        /// <param name="caseId">箱号</param>
        /// <param name="innerCaseId">内箱号</param>
        /// <param name="pickedQty">拣货数量</param>
        /// <param name="udf">自定义栏位</param>
        /// <param name="toInv">指定数据分配到哪<see cref="InvKeyDTO"/></param>
        public void StockupConfirmByCase(string shippingOrderId, string skuId, LotAttributeEditDTO lot, string loc, string caseId, string innerCaseId, decimal? pickedQty,
            UDFSettingDTO udf, InvKeyDTO toInv)
        {
            var appService = unity.Resolve<ShippingOrderStockupConfirmAppService>();
            // Unlike the LPN path, this process is also registered as an additional process, and
            // toInv is passed through to confirmation to steer the allocation.
            var dataProcess = unity.Resolve<StockupPickByCaseGenerateDataProcess>();
            dataProcess.Init(shippingOrderId, skuId, lot, loc, caseId, innerCaseId, pickedQty, udf, toInv);
            appService.SetGenerateShippingStockup(dataProcess);
            appService.SetShippingStockupDetailExtra(dataProcess);
            appService.SetAdditionalProcess(dataProcess);
            appService.ManualStockupConfirm(shippingOrderId, skuId, toInv);
        }
        #endregion
        #region 收货管理

        /// <summary>
        /// 通过外箱（SET_OWNER的UDF6=C）取消收货
        /// </summary>
        /// <param name="id">单号</param>
        /// <param name="historyIds">单个外箱、整个入库单箱号，收货下来的箱库存为空，箱是不会存在收货下来箱的已收+待收</param>
        /// <returns></returns>
        public List<SyncResult> CancelReceiving(string id, string[] historyIds)
        {
            var totalResult = new List<SyncResult>();
            bool isSucceed = false;
            // Receipt lines in either of these statuses are treated as finished and are excluded
            // from a whole-receipt cancel.
            var closed = new int[] { CommonStatus.Closed, CommonStatus.Cancelled };
            var lineIds = _repo.GetQueryableByQuery<receipt_detail>(g => g.RECEIPT_ID == id && closed.Contains(g.RECEIPT_STATUS_SC), false).Select(s => s.LINE_ID).ToList();
            var q = _repo.GetQueryableByQuery<receipt_detail_history>(s => s.RECEIPT_ID == id, false);
            // Explicit history ids take precedence: when they are given, the closed-line exclusion
            // is not applied and only the listed GUIDs are used.
            if (!StringHelper.IsEmpty(historyIds))
            {
                q = q.Where(w => historyIds.Contains(w.GUID));
            }
            else
            {
                q = q.Where(g => !lineIds.Contains(g.RECEIPT_LINE_ID));
            }
            // If no history row matches, a business exception is thrown before any cancellation
            // starts.
            if (!q.Any())
            {
                throw new BusinessException($"没有符合条件的收货明细");
            }
            var query = q.Select(s => new { s.CASE_ID, s.GUID, s.RECEIPT_LINE_ID, s.RDH_UDF3 }).ToList();
            var whConfig = unity.Resolve<WHConfigQueryDTO>();
            // Each outer case is handled on its own. A failure in one case is logged and recorded,
            // and the loop continues with the next case.
            foreach (var outCaseGroup in query.GroupBy(g => g.CASE_ID).ToArray())
            {
                try
                {
                    // RDH_UDF3 carries the inner-box value. If any row of a case has it, every row
                    // of that case must have it, or the whole case is rejected.
                    bool hasOuter = outCaseGroup.Any(a => !string.IsNullOrEmpty(a.RDH_UDF3));
                    if (hasOuter)
                    {
                        bool hasError = outCaseGroup.Any(a => string.IsNullOrEmpty(a.RDH_UDF3));
                        if (hasError)
                        {
                            throw new BusinessException($"数据有误！箱:{outCaseGroup.Key},存在未维护的内包装");
                        }
                        // Each inner box is cancelled separately with isInnerCase set to true.
                        // Several rows of the same receipt line inside one box yield a single line
                        // id through Distinct.
                        var q2 = outCaseGroup.GroupBy(s => s.RDH_UDF3);
                        foreach (var innerCaseGroup in q2)
                        {
                            // A fresh child container is created and disposed for each group, so
                            // the services resolved inside do not outlive that group's
                            // cancellation.
                            using (var scope = UnityTool.GetCreateChildContainer(whConfig))
                            {
                                var childUnity = scope.WorkContext as IWmsWorkContext;
                                var historyIds2 = innerCaseGroup.Select(s => s.GUID).ToList();
                                var lineIds2 = innerCaseGroup.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();

                                CancelReceving(id, true, lineIds2, historyIds2, childUnity);
                            }
                        }
                    }
                    else
                    {
                        // Without inner boxes, the case id itself must be present, or the case is
                        // rejected.
                        if (CommonMethod.CheckIsNull(outCaseGroup.Key))
                        {
                            throw new BusinessException($"数据有误！未维护箱");
                        }
                        using (var scope = UnityTool.GetCreateChildContainer(whConfig))
                        {
                            var childUnity = scope.WorkContext as IWmsWorkContext;
                            var historyIds2 = outCaseGroup.Select(s => s.GUID).ToList();
                            var lineIds2 = outCaseGroup.Select(s => s.RECEIPT_LINE_ID).Distinct().ToList();

                            CancelReceving(id, false, lineIds2, historyIds2, childUnity);
                        }
                    }
                    // At most one success entry is added no matter how many cases succeed, while
                    // each failed case adds its own N entry. The result therefore holds the
                    // failures plus one Y if any case worked.
                    if (!isSucceed)
                    {
                        isSucceed = true;
                        totalResult.Add(new SyncResult { IS_OK = "Y" });
                    }
                }
                catch (Exception ex)
                {
                    LogExExt.LogFullException("取消收货失败", ex);

                    // string.Join here joins the rows of the case group, so DATA_LINE_ID holds
                    // each anonymous row's text form listing its case, GUID, line id and inner-box
                    // value.
                    totalResult.Add(new SyncResult { IS_OK = "N", DATA_ID = id, DATA_LINE_ID = string.Join(",", outCaseGroup), ERROR_MSG = ex.Message });
                }
            }
            return totalResult;
        }
        /// <summary>
        /// 一单收货明细历史收货明细行指定参数<paramref name="isInnerCase"/>之后的取消收货
        /// </summary>
        /// <param name="id"></param>
        /// <param name="isInnerCase">区别外箱、内箱取消</param>
        /// <param name="lineIds"></param>
        /// <param name="historyIds"></param>
        /// <param name="childUnity"></param>
        public void CancelReceving(string id, bool isInnerCase, List<decimal> lineIds, List<string> historyIds, IWmsWorkContext childUnity)
        {
            // Both services are resolved from the child context, which ties them to that group's
            // scope.
            var processor = childUnity.Resolve<ReceiptReceivingAppService>();
            var process = childUnity.Resolve<CancelRecevingCaseProcess>();
            // The case process is registered and given its inner/outer flag before CancelReceving
            // runs on the app service.
            processor.SetAdditionalProcess(process);
            process.SetIsInnerCase(isInnerCase);
            processor.CancelReceving(id, lineIds, historyIds);
        }
        #endregion
    }
}
