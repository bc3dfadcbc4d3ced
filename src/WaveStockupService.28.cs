/*
 * Reads outbound order data for wave stock-up. It fetches shipping order detail lines that still
 * have unfulfilled quantity, either as rows or as distinct owner and SKU pairs. It also totals a
 * wave's remaining lines per customer and SKU with raw SQL, and loads stock-up detail records with
 * optional filters. FilterBySku and FilterByLoc narrow a list already loaded by GetDetails, and
 * they call the SKU or location service through _unity only when a matching filter is given. All
 * data access goes through the shared _repo.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common
; using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.Common.CommonMethod;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IWaveStockupService
    {
        private List<v_shipping_detail_list> GetOrderDetailLists(List<String> shippingOrderIds)
        {
            try
            {
                // A line is kept only if it has a real customer (not null, not "N/A") and a
                // positive remaining quantity. For example, 10 ordered less 3 allocated, 2 picked,
                // 0 shipped and 5 stocked up leaves 0, so that line is excluded.
                return _repo.GetQueryableByQuery<v_shipping_detail_list>(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID) &&
                                                          q.CUSTOMER_ID != null && q.CUSTOMER_ID != "N/A" && (q.ORDER_QTY - q.ALLOCATED_QTY - q.PICKED_QTY - q.SHIPPED_QTY - q.STOCKUP_QTY > 0))
                                                          .ToList();
            }
            catch (Exception ex)
            {
                // Any failure while building or running the query is rethrown as a
                // BusinessException whose text is the localized message followed by the original
                // exception message.
                throw new BusinessException(R("Outbound_000358") + ex.Message.ToString());
            }
        }
        private List<WaveSkuList> GetShippingOrderDetailLists(List<String> shippingOrderIds)
        {
            try
            {
                // Uses the same filter as GetOrderDetailLists, but groups by owner and SKU and
                // returns only the keys. Each pair appears once, however many orders or lines
                // contain it.
                return _repo.GetQueryableByQuery<v_shipping_detail_list>(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID) &&
                                                         q.CUSTOMER_ID != null && q.CUSTOMER_ID != "N/A" && (q.ORDER_QTY - q.ALLOCATED_QTY - q.PICKED_QTY - q.SHIPPED_QTY - q.STOCKUP_QTY > 0))
                                                         .GroupBy(n => new WaveSkuList()
                                                         {
                                                             OWNER_ID = n.OWNER_ID,
                                                             SKU_ID = n.SKU_ID
                                                         })
                                                         .Select(n => n.Key)
                                                         .ToList();
            }
            catch (Exception ex)
            {
                throw new BusinessException(R("Outbound_000358") + ex.Message.ToString());
            }
        }
        private List<WaveOrderStockupDetail> GetWaveOrderStockupDetail(string waveId)
        {
            // The inner query works out DISTRIBUTED_QTY per detail line and keeps only certain
            // lines: those whose order header is not fully stocked up, that still have remaining
            // quantity, and that are not marked for manual stock-up (a null flag counts as 'N').
            // The outer query groups by customer, owner, SKU, pack and pallet quantity, sums the
            // quantities and takes the earliest order date. The wave id goes through
            // StringUtil.ReplaceSQLInject before it is placed inside the quoted literal.
            string sql = String.Format(@"SELECT A.WAVE_ID,A.CUSTOMER_ID, A.CUSTOMER_NAME,A.OWNER_ID,A.SKU_ID,A.SKU_NAME,A.ORDER_PRIOR,A.PACK_ID,MIN(A.ORDER_DATE)  AS ORDER_DATE
                ,A.PALLET_QTY,SUM(A.ORIGINAL_QTY) AS ORIGINAL_QTY,SUM(A.STOCKUP_QTY) AS STOCKUP_QTY,SUM(A.DISTRIBUTED_QTY) AS DISTRIBUTED_QTY
                 FROM (
                SELECT WD.WAVE_ID,STP.CUSTOMER_ID, STP.CUSTOMER_NAME,SO.OWNER_ID,SOD.SKU_ID,SOD.SKU_NAME,SOD.ORIGINAL_QTY,SOD.STOCKUP_QTY,C.ORDER_PRIOR,SO.ORDER_DATE,SR.PALLET_QTY,SOD.PACK_ID
                ,(SOD.ALLOCATED_QTY + SOD.PICKED_QTY + SOD.SHIPPED_QTY+SOD.STOCKUP_QTY) AS DISTRIBUTED_QTY
                FROM WAVE_DETAIL WD
                LEFT JOIN SHIPPING_ORDER SO ON SO.SHIPPING_ORDER_ID=WD.SHIPPING_ORDER_ID
                LEFT JOIN SHIPPING_ORDER_DETAIL SOD ON SO.SHIPPING_ORDER_ID = SOD.SHIPPING_ORDER_ID 
                LEFT JOIN SHIPPING_TRADE_PARTNER STP ON STP.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID
                LEFT JOIN CUSTOMER C ON C.CUSTOMER_ID = STP.CUSTOMER_ID
                LEFT JOIN SKU_RULE SR ON SR.OWNER_ID=SO.OWNER_ID AND SR.SKU_ID=SOD.SKU_ID
                WHERE SO.TOTAL_ORIGINAL_QTY>SO.TOTAL_STOCKUP_QTY AND (SOD.ORIGINAL_QTY-SOD.ALLOCATED_QTY-SOD.PICKED_QTY-SOD.SHIPPED_QTY-SOD.STOCKUP_QTY)>0
                AND (CASE WHEN SOD.IS_MANUAL_STOCKUP IS NULL THEN 'N' ELSE SOD.IS_MANUAL_STOCKUP END) = 'N' 
                ) A  
                WHERE  A.WAVE_ID='{0}'
                GROUP BY A.WAVE_ID,A.CUSTOMER_ID, A.CUSTOMER_NAME,A.OWNER_ID,A.SKU_ID,A.SKU_NAME,A.ORDER_PRIOR,A.PACK_ID,A.PALLET_QTY
                ORDER BY A.CUSTOMER_ID,A.OWNER_ID,A.SKU_ID", StringUtil.ReplaceSQLInject(waveId));
            sql = Common.CommonMethod.SpecStrMethod(sql);
            return _repo.SqlQuery<WaveOrderStockupDetail>(sql);
        }

     

        /// <summary>
        /// 获取出库单明细
        /// </summary>
        /// <param name="shppingOrderIds"></param>
        /// <param name="toLpnId"></param>
        /// <param name="conditions"></param>
        /// <param name="stockupStatus">为空代表没有筛选条件</param>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> GetDetails(List<string> shppingOrderIds, string toLpnId, List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> conditions, List<int> stockupStatus = null)
        {
            // Builds one predicate step by step, so each optional filter below narrows the result
            // with an AND on top of the order-id filter.
            DefaultLambdaExpression<shipping_stockup_detail> expression = null;
            // A null or empty stockupStatus list means no status filter, as the parameter doc
            // states, rather than matching nothing.
            if (stockupStatus != null && stockupStatus.Any())
            {
                expression = new DefaultLambdaExpression<shipping_stockup_detail>(n => shppingOrderIds.Contains(n.SHIPPING_ORDER_ID) && stockupStatus.Contains(n.STOCKUP_STATUS_SC));

            }
            else
            {
                expression = new DefaultLambdaExpression<shipping_stockup_detail>(n => shppingOrderIds.Contains(n.SHIPPING_ORDER_ID));
            }
            // The target LPN filter is added only when a non-empty id is given.
            if (!string.IsNullOrEmpty(toLpnId))
            {
                expression.Append(n => n.TO_LPN_ID == toLpnId);
            }
            if (conditions != null)
            {
                foreach (var condition in conditions)
                {
                    // Each dynamic condition is added by field name and value, so the field names
                    // must match properties of shipping_stockup_detail.
                    expression.Append(condition.Field, condition.Value);
                }
            }

            // The filtered entities are mapped to query DTOs before they are returned.
            return WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<ShippingStockupDetailQueryDTO>>(_repo.GetByQuery(expression.GetExpression(), true, false));
        }

        /// <summary>
        /// 根据SkuId过滤
        /// </summary>
        /// <param name="stockupDetails"></param>
        /// <param name="skuId"></param>
        /// <param name="isWeighted"></param>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> FilterBySku(List<ShippingStockupDetailQueryDTO> stockupDetails, string skuId, bool? isWeighted)
        {
            // An empty input list is returned as it is, and neither service is called.
            if (stockupDetails.Count > 0)
            {
                // The SKU rule lookup uses only the first row's owner. Rows with other owners are
                // therefore checked against that owner's rules.
                string ownerId = stockupDetails.First().OWNER_ID;
                List<string> skuIds = null;

                // With a skuId the list is cut down to that SKU first; without one, every distinct
                // SKU in the list is checked for the weighted test.
                if (!string.IsNullOrEmpty(skuId))
                {
                    stockupDetails = stockupDetails.Where(n => n.SKU_ID == skuId).ToList();
                    skuIds = new List<string> { skuId };
                }
                else
                {
                    skuIds = stockupDetails.Select(n => n.SKU_ID).Distinct().ToList();
                }

                // When isWeighted is null, only the SKU filter applies and the rule lookup is
                // skipped.
                if (isWeighted.HasValue)
                {
                    // Asks for SKU rules for the owner and the candidate SKUs, with IS_WEIGHTED
                    // matching Y for true or N for false; the first argument is the number of
                    // candidate SKUs.
                    List<SkuRuleQueryDTO> skuRules = _unity.Resolve<ISkuService>().GetSkuRuleQueryByParam(BuildSearchParameters(skuIds.Count,
                                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "OWNER_ID", Value = ownerId },
                                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "SKU_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Contain, Value = skuIds },
                                new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "IS_WEIGHTED", Value = isWeighted.Value ? "Y" : "N" }
                           ));
                    skuIds = skuRules.Select(n => n.SKU_ID).ToList();
                    // Rows whose SKU has no matching rule are dropped. For example, with
                    // isWeighted true and SKUs A and B where only A is weighted, only A rows
                    // remain.
                    return stockupDetails.Where(n => skuIds.Contains(n.SKU_ID)).ToList();
                }
            }
            return stockupDetails;
        }

        /// <summary>
        /// 根据LocationId过滤
        /// </summary>
        /// <param name="stockupDetails"></param>
        /// <param name="areaId"></param>
        /// <param name="zoneid"></param>
        /// <param name="locUsages"></param>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> FilterByLoc(List<ShippingStockupDetailQueryDTO> stockupDetails, string areaId, string zoneid, List<string> locUsages)
        {
            if (stockupDetails.Count > 0)
            {
                // The location service is consulted only if at least one of area, zone or location
                // usage is given; otherwise the list comes back unfiltered.
                if (!string.IsNullOrEmpty(areaId) || !string.IsNullOrEmpty(zoneid) || (locUsages != null && locUsages.Count > 0))
                {
                    ILocationService locationService = _unity.Resolve<ILocationService>();
                    List<string> locs = stockupDetails.Select(n => n.LOC).Distinct().ToList();
                    // Limits the lookup to the distinct locations in the detail list, narrowed by
                    // area and zone.
                    List<LocationQueryDTO> locations = locationService.GetLocationDtoList(areaId, zoneid, locs);
                    if (locUsages != null && locUsages.Count > 0)
                    {
                        // Location usage is checked in memory on the locations already fetched,
                        // not in the lookup itself.
                        locations = locations.Where(n => locUsages.Contains(n.LOC_USAGE_SC)).ToList();
                    }
                    locs = locations.Select(n => n.LOC).ToList();
                    // Keeps only the details whose location passed every given filter, so details
                    // at an unknown location are removed.
                    return stockupDetails.Where(n => locs.Contains(n.LOC)).ToList();
                }
            }
            return stockupDetails;
        }
    }
}
