/*
 * For one warehouse, selects outbound shipping orders whose SO_UDF25 is empty or "N" and that
 * match the optional filters, then turns each one into a receipt order for the OMS. Each receipt
 * combines the order header, its pick lines grouped with their container ids, the names and phones
 * of the users who shipped it, and a destination warehouse found by the order's SO_UDF6/SO_UDF7
 * codes. All receipts go out in a single batch call. Each order's shipping_udf row is then marked
 * "Y", "N" or "T" through the repository, and the unit of work from the same child scope is
 * committed.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using SCM.Configration.DTO.Query;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WebWork.Jobs.Core;
using SCM.WebWork.Jobs.Core.OMS;
using SCM.WebWork.Jobs.OMSJob.OMSDTO;
using SCM.WebWork.Jobs.UserJob.SolnoRen.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore;

namespace SCM.WMS7.Service.Jobs
{
    internal static class AutoCreateOMSReceiptJob
    {
        public static void Execute(
            WHConfigQueryDTO wareHouse,
            string InWhIds,
            string OrderTypeSc,
            string OrderStatusSc,
            string IS_EDI_SYNC, string OrderIds, string ttid)
        {
            var InWhIdList = InWhIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            LogEx.LogInfo($"正在处理,仓库id【{wareHouse.WH_ID}】，仓库名称【{wareHouse.WH_NAME}】");
            var wareHouse_local = wareHouse;
            // A local copy is passed by ref, so any reassignment made while the child container is
            // created lands on the copy and not on the parameter that the log lines read.
            using var scope = UnityTool.GetCreateChildContainer(ref wareHouse_local);
            var repositoryWms = scope.Resolve<CrudRepositoryBase>();
            var search = BuildSearchOrderLambda(OrderTypeSc,
                OrderStatusSc, IS_EDI_SYNC, OrderIds);
            // Orders are read without tracking; flag changes are written only to the shipping_udf
            // rows loaded below.
            var orderList = repositoryWms.GetQueryableByQuery<v_shipping_list>(search.GetExpression(), false).AsNoTracking().ToList();
            LogEx.LogInfo($"仓库id【{wareHouse.WH_ID}】总共匹配到出库订单{orderList.Count}个。");
            // Returns before any commit, because nothing has been changed yet.
            if (orderList.IsEmpty())
            { return; } //没有匹配的订单

            var receiptOrderDTOs = new List<ReceiptOrderDTO>();
            var unitOfWork = scope.Resolve<UnitOfWork<scmwmsContext>>();
            var orderIds=orderList.Select(x => x.SHIPPING_ORDER_ID).ToList();
            // These shipping_udf rows are the only entities updated later, both for unmatched
            // warehouses and for OMS results.
            var shippingUdfListQuery = repositoryWms.GetByIDs<shipping_udf>(x => x.SHIPPING_ORDER_ID, orderIds);

            var pickList = repositoryWms.GetByQuery<v_shipping_pick_list>(x => orderIds.Contains(x.SHIPPING_ORDER_ID));
            var pickIds = pickList.Select(x=>x.PICK_ID).ToList();
            var containList = repositoryWms.GetByQuery<shipping_container_detail>(a=> pickIds.Contains(a.PICK_ID));
            // A queryable, so the two projections below each run their own query against the
            // history.
            var historyList = repositoryWms.GetQueryableByQuery<shipping_detail_history>(x => orderIds.Contains(x.SHIPPING_ORDER_ID), true);

            var orderPickByUsers = historyList.Select(x => new { x.SHIPPING_ORDER_ID, x.SHIPPED_BY }).ToList();
            var shipping_ids = historyList.Select(a => a.SHIPPED_BY).Distinct().ToList();
            // Looks up every shipper id from the history in one user query, capped at a page size
            // of 9999.
            var search_where = CommonMethod.BuildSearchParameters(9999, new ConditionItem
            {
                Field = "UserID",
                Method = QueryMethod.InList,
                Value = shipping_ids.ToArray()
            });
            
            var shippings = UserInfoServiceProxy.GetInstance().GetAllUsers(ref search_where);

            var factoryIds = orderList.Select(x => x.SO_UDF6).Distinct().ToArray();
            var warehouseIds = orderList.Select(x => x.SO_UDF7).Distinct().ToArray();
            // Candidate destination warehouses are fetched once for all orders, filtered by the
            // distinct factory codes (SO_UDF6) and location codes (SO_UDF7); the pair is matched
            // per order below.
            var searchLocation = new SearchParameters().AddPageSize(9999)
                .AddQueryModel(a =>
                {
                    a.Field = "FACTORY_ID";
                    a.Method = QueryMethod.InList;
                    a.Value = factoryIds;
                })
                .AddQueryModel(a =>
                {
                    a.Field = "WAREHOUSE_ID";
                    a.Method = QueryMethod.InList;
                    a.Value = warehouseIds;
                });
            var warehouseLists = BaseInfoServiceProxy.GetInstance().GetQueryWareHouseModeList(ref searchLocation);
            foreach (var order in orderList)
            {
                // Orders skipped here get no flag, so SO_UDF25 stays as it was and the same order
                // is selected again on the next run.
                if (string.IsNullOrEmpty(order.EXTERNAL_ORDER_ID))
                { LogEx.LogError($"仓库id【{wareHouse.WH_ID}】，出库订单号{order.SHIPPING_ORDER_ID}，外部订单号不能为空。"); continue; }
                if (string.IsNullOrEmpty(order.OWNER_ID))
                { LogEx.LogError($"仓库id【{wareHouse.WH_ID}】，出库订单号{order.SHIPPING_ORDER_ID}，出库单货主不能为空。"); continue;}
                var udf6 = order.SO_UDF6;
                var udf7 = order.SO_UDF7;
                // Both codes must match on the same warehouse row; for example, factory F1 with
                // location L2 fails even if F1/L1 and F2/L2 both exist.
                var warehouse = warehouseLists.FirstOrDefault(x => x.FACTORY_ID == udf6 && x.WAREHOUSE_ID == udf7);
                if (warehouse == null || string.IsNullOrWhiteSpace(warehouse.WH_ID))
                { 
                    //如果没有匹配上仓库，则更新该数据的SO_UDF25="T",下次不要再查询它了
                    LogEx.LogInfo($"出库单号{order.SHIPPING_ORDER_ID},匹配仓库失败。工厂udf6:{udf6},库存地udf7:{udf7}，更新udf25为“T”");
                    var update_udf = shippingUdfListQuery.FirstOrDefault(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                    if (update_udf != null)
                    {
                        // "T" is neither empty nor "N", so the base filter in
                        // BuildSearchOrderLambda excludes this order from later runs.
                        update_udf.SO_UDF25 = "T";
                        update_udf.UPDATED_DATE = DateTime.Now;
                        repositoryWms.Update(update_udf);
                    }
                    continue;
                 }
                // Only "TO01" maps to "TI01"; every other order type, including null, becomes
                // "TI02".
                var save_order_type_sc =order.ORDER_TYPE_SC== "TO01"? "TI01":"TI02";
                var pickDetailLists = pickList.Where(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();
                var pickIdList = pickDetailLists.Select(x => x.PICK_ID).ToList();
                // Deferred query, evaluated again for each pick in the projection below.
                var containDetails = containList.Where(a => pickIdList.Contains(a.PICK_ID)); //有可能会有重复数据

                // The Distinct turns duplicate container rows into one id, so containers C1, C1,
                // C2 on one pick give "C1,C2".
                var tmpLists = pickDetailLists.Select(a => new { Pick = a, ContainerId = string.Join(",", containDetails.Where(b => b.PICK_ID == a.PICK_ID).Select(b => b.SHIPPING_CONTAINER_ID).Distinct()) }).ToList();
                var shipped_by_list = orderPickByUsers.Where(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).Select(x => x.SHIPPED_BY).Distinct().ToList();
                var shipped_by_infos = shippings.Where(x => shipped_by_list.Contains(x.UserID))
                    .Select(a => new { a.UserName, a.Mobile }).ToList();
                // Distinct compares the anonymous name/mobile pairs by value, so a user listed
                // under two ids with the same details appears once.
                var shipped_by_in = string.Join(",", shipped_by_infos.Distinct()
                    .Select(a => a.UserName + " " + a.Mobile));
                // Keeps the field at most 100 characters: a 120-character string becomes its first
                // 97 characters plus "...".
                shipped_by_in = shipped_by_in.Length > 100 ? shipped_by_in.Substring(0, 97) + "..." : shipped_by_in;
                // Null when the order has no pick lines; the header lot fields are then null and
                // the detail list stays empty.
                var first_pick = pickDetailLists.FirstOrDefault();
                var sendReceipt = new ReceiptOrderDTO()
                {
                    UniqueId = order.SHIPPING_ORDER_ID,
                    ReceiptDTO = new SaveReceiptDto
                    {
                        ExternalReceiptId = order.EXTERNAL_ORDER_ID,
                        WorkTypeSc = "W",
                        OrderFromSc = "TI",
                        OrderTypeSc = save_order_type_sc,
                        FactoryId = udf6,
                        WarehouseLocationId = udf7,
                        WhId = warehouse.WH_ID,
                        OwnerId = order.OWNER_ID,
                        PlanTmId = order.TRANSPORT_MODE_ID,
                        ORUdf3 = order.SO_UDF7,
                        ORUdf6 = first_pick?.LOT_ATTR01,
                        ORUdf7 = first_pick?.LOT_ATTR02,
                        ORUdf8 = order.SO_UDF8,
                        ORUdf10 = order.SHIPPING_ORDER_ID,
                        ORUdf11 = save_order_type_sc,
                        ORUdf14 = order.SO_UDF14,
                        ORUdf15 = order.SO_UDF15,
                        ORUdf19=order.SO_UDF19,
                        Remark = order.SO_REMARK,
                        SrcLocationId = warehouse.LOCATION_ID,
                        SrcLocationGid = warehouse.LOCATION_GID,
                        SrcContactName = warehouse.CONTACT_NAME,
                        SrcContactPhone = warehouse.CONTACT_PHONE,
                        OrderDate = DateTime.Now,
                        ORUdf12 = wareHouse.WH_ID,
                        ORUdf17 = shipped_by_in,
                        CarrierId = order.CARRIER_ID,
                        CarrierName = order.CARRIER_NAME,
                        ORUdf13 = order.ACTUAL_SHIP_DATE?.ToString("yyyy-MM-dd HH:mm:ss"),
                        PlanTmGid=order.TRANSPORT_MODE_ID,
                        ORUdf4=order.EXTERNAL_ORDER_ID2,//原始外部订单号
                        ORUdf5= order.WAYBILL_NO,//服务单号
                    },
                    ReceiptDetailList = new List<SaveReceiptDetailDTO>(),

                };
                // Picks sharing every key field, including the joined container string, merge into
                // one receipt line whose quantity is the sum of SHIPPED_QTY.
                var group_dat = tmpLists.GroupBy(a => new
                {
                    a.Pick.SHIPPING_ORDER_ID,
                    a.Pick.EXTERNAL_LINE_ID,
                    a.Pick.SKU_ID,
                    a.Pick.LOT_ATTR01,
                    a.Pick.LOT_ATTR02,
                    a.Pick.LOT_ATTR06,
                    a.Pick.PRODUCE_DATE,
                    a.Pick.EA_UOM_ID,
                    a.Pick.SKU_PROPERTY,
                    a.ContainerId,
                    a.Pick.VENDOR_ID,
                    a.Pick.VENDOR_NAME
                });
                // One grouping with an empty SKU rejects the whole order, and it is left unflagged
                // for a retry.
                if (group_dat.Any(a => string.IsNullOrEmpty(a.Key.SKU_ID)))
                {
                    LogEx.LogError($"仓库id【{wareHouse.WH_ID}】，出库订单号{order.SHIPPING_ORDER_ID}，出库单明细行货品ID不能为空。");
                    continue;
                }
                if (group_dat.Any(a => string.IsNullOrEmpty(a.Key.SKU_PROPERTY)))
                {
                    LogEx.LogError($"仓库id【{wareHouse.WH_ID}】，出库订单号{order.SHIPPING_ORDER_ID}，出库单明细行货品属性不能为空。");
                    continue;
                }

                // Each grouping becomes one detail line; LotAttr01/02 come from the order's
                // SO_UDF6/SO_UDF7, not from the pick's lot attributes.
                foreach (var detailDto in group_dat)
                {
                    sendReceipt.ReceiptDetailList.Add(new SaveReceiptDetailDTO()
                    {
                        
                        ExternalLineId = $"{detailDto.Key.EXTERNAL_LINE_ID}",
                        SkuId = detailDto.Key.SKU_ID,
                        UomId = detailDto.Key.EA_UOM_ID,
                        OrderQty = detailDto.Sum(a=>a.Pick.SHIPPED_QTY),
                       
                        LotAttr01 = order.SO_UDF6,
                        LotAttr02 = order.SO_UDF7,
                        LotAttr06 = detailDto.Key.LOT_ATTR06,
                        SkuProperty = detailDto.Key.SKU_PROPERTY,
                        ProduceDate =detailDto.Key.PRODUCE_DATE??DateTime.MinValue,
                        VendorId= detailDto.Key.VENDOR_ID,
                        VendorName= detailDto.Key.VENDOR_NAME
                    }) ;
                }

                receiptOrderDTOs.Add(sendReceipt);
            }
            // Commit still runs here, because orders flagged "T" above may be the only changes.
            if (receiptOrderDTOs.Count == 0)
            { LogEx.LogInfo("没有符合条件的发送订单。"); unitOfWork.Commit(true); return; }
            LogEx.LogInfo($"正在给OMS发送订单{receiptOrderDTOs.Count}个。");
            var result = SendOrdersToOms(receiptOrderDTOs, ttid);
            if (!result.IsEmpty())
            {
                result.ForEach(item =>
                {
                    // UniqueId carries the shipping order id set when the receipt was built, which
                    // links each result back to its shipping_udf row.
                    if (!string.IsNullOrEmpty(item.UniqueId))
                    {
                        var updateShippingOrder = shippingUdfListQuery.FirstOrDefault(x => x.SHIPPING_ORDER_ID == item.UniqueId);
                        if (updateShippingOrder != null)
                        {
                            // A failed order gets "N", which the base filter selects again, so it
                            // is resent on the next run; a success gets "Y" and is not selected
                            // again.
                            updateShippingOrder.SO_UDF25 = item.Type ? "Y" : "N";
                            updateShippingOrder.UPDATED_DATE = DateTime.Now;
                            repositoryWms.Update(updateShippingOrder);
                        }
                    }
                });
                var failExtIdList = result.Where(a => a.Type == false).Select(a => a.ExtId).ToList();
                LogEx.LogInfo($"成功处理了{result.Where(a => a.Type).Count()}个,失败了{result.Where(a => a.Type == false).Count()}");
            }

            // Runs after all result flags are staged, so the "T" flags and the "Y"/"N" flags are
            // committed together.
            unitOfWork.Commit(true);
        }
        /// <summary>
        /// Builds the order filter; every non-empty argument adds a condition on top of the base
        /// SO_UDF25 check.
        /// </summary>
        private static DefaultLambdaExpression<v_shipping_list> BuildSearchOrderLambda(string OrderTypeSc,
            string OrderStatusSc, string IS_EDI_SYNC,string OrderIds)
        {
            // Matches orders never sent (null or empty SO_UDF25) or whose last send failed ("N").
            var search = new DefaultLambdaExpression<v_shipping_list>(x => string.IsNullOrEmpty(x.SO_UDF25)||x.SO_UDF25=="N");
            if (!string.IsNullOrEmpty(OrderIds))
            {
                // Comma-separated ids; empty entries such as the one in "A,,B" are dropped.
                var orderIds = OrderIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                search.Contains("SHIPPING_ORDER_ID", orderIds);
            }
            if (!string.IsNullOrEmpty(OrderTypeSc))
            {
                string[] ordertypesc = OrderTypeSc.Split(',', StringSplitOptions.RemoveEmptyEntries);
                search.Contains(nameof(v_shipping_list.ORDER_TYPE_SC), ordertypesc);
            }
            if (!string.IsNullOrEmpty(OrderStatusSc))
            {
                // Each entry must be an integer; an input such as "10,x" makes int.Parse throw
                // before any query runs.
                var ordersc = OrderStatusSc.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => int.Parse(a)).ToList();
                search.Contains(nameof(v_shipping_list.ORDER_STATUS_SC), ordersc);
            }

            if (!string.IsNullOrWhiteSpace(IS_EDI_SYNC))
            {
                // Whitespace-only input adds no condition, while the other filters are checked
                // only for null or empty.
                search.Append(nameof(v_shipping_list.IS_EDI_SYNC), IS_EDI_SYNC);
            }

            return search;
        }

        /// <summary>
        /// Sends every receipt in one request with a token obtained for ttid and a timeout of 120.
        /// </summary>
        private static List<BatchDealResultExt> SendOrdersToOms(List<ReceiptOrderDTO> receiptOrderDTOs,string ttid)
        {
            var token =OmsApiHelpper. GetToken(ttid, false);
            var args = new OmsApiArgs<List<ReceiptOrderDTO>>() { v = receiptOrderDTOs, tk = token, lg = "zh_cn" };
            var result = OmsApiHelpper.GetApiData<List<ReceiptOrderDTO>, BatchResultExt>("/SCMOMSService/SaveReceiptWithDetailBatch", args,timeout:120);
            // A failed call is only logged; the return value still comes from the response body.
            if (!result.IsSuccess)
            {
                LogEx.LogError("请求失败信息：" + result.msg);
            }

            // Returns null when the response carries no value, so the caller receives no per-order
            // results.
            return result.v?.Result;
        }
    }
}
