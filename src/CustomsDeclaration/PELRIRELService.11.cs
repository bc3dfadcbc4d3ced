/*
 * Creates new orders from existing shipping orders, checks those source orders, and builds
 * pick-record search conditions. SaveProductionFeedOrder checks each source order's status and
 * type and collects its non-cancelled details. When a status list is given, it also narrows the
 * details by status, drops lines flagged "Y" in PICK_UDF9 (FilterEdiFlag) and requires every
 * requested order to keep a line (CheckHasDetails). It then locks every source order and creates
 * one new order per source through IShippingOrderService with auto-commit off, committing once at
 * the end. CheckFromOrder runs the same checks without saving, and GetShippingSearchCondition
 * reduces GetFilterPicks' filtered, enriched picks to distinct condition rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.CustomsDeclaration.PELRIREL;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Enum;
using static SCM.WMS7.Service.Common.IListExtensions;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 报关定制服务
    /// </summary>
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        /// <summary>
        /// Compares the stored type code with the enum's name, so with FromOrderType.Shipping the
        /// order's ORDER_TYPE_SC must be exactly "Shipping". On a mismatch it throws a
        /// BusinessException naming the expected type by its description.
        /// </summary>
        private void CheckOrderType(string orderType, FromOrderType fromOrderType)
        {
            if (orderType != fromOrderType.ToString())
            {
                var fromOrderTypeName = fromOrderType.GetDescription();
                throw new BusinessException(C.R($"单据类型为非{fromOrderTypeName},不能关联生成{fromOrderTypeName}单据,请检查!"));
            }
        }

        /// <summary>
        /// 保存加工反馈单
        /// </summary>
        /// <param name="shippingOrderIds">出库单Id集合</param>
        /// <param name="customerStatusSc">订单货态(sysCode:OrderCustomerStatus)</param>
        /// <param name="remark">备注</param>
        /// <param name="statuss">状态集合(SCM.WMS7.DTO.Enum.OrderStatus)</param>
        /// <param name="fromOrderType">来源订单类型</param>
        public List<string> SaveProductionFeedOrder(List<string> shippingOrderIds, string customerStatusSc, string remark, FromOrderType fromOrderType, string statuss)
        {
            #region 检查

            // Requested ids with no matching order are simply absent here; CheckListExists only
            // sees the orders that were found.
            var shippingOrders = _repo.GetByQuery<v_shipping_list>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID));
            shippingOrders.CheckListExists(Tips.解析未能通过);

            foreach (var order in shippingOrders)
            {
                CheckCannotOrderStatus(order.ORDER_STATUS_SC, OrderStatus.Cancelled);
                CheckOrderType(order.ORDER_TYPE_SC, fromOrderType);
            }

            // Cancelled lines are excluded up front. ORDER_STATUS_SC is numeric, which is why the
            // later string filter compares it through ToString().
            var status = new List<int> { OrderStatus.Cancelled };
            var details = _repo.GetByQuery<v_shipping_detail_list>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID)
                                                                        && !status.Contains(p.ORDER_STATUS_SC));
            details.CheckListExists(Tips.不存在可操作数据);

            // With an empty status list, none of the status, EDI or per-order checks run, and
            // every non-cancelled line is copied.
            if (!string.IsNullOrEmpty(statuss))
            {
                // A comma-separated list of numeric status codes: "10,20" keeps only details whose
                // ORDER_STATUS_SC is 10 or 20.
                var statusList = statuss.Split(",").ToList();

                details = details.Where(p => statusList.Contains(p.ORDER_STATUS_SC.ToString())).ToList();

                // Removes the flagged lines from details in place, so later steps and the copy
                // loop never see them.
                FilterEdiFlag(details, shippingOrderIds);

                // Uses the requested ids, not the found orders, so each requested id must keep at
                // least one detail or the whole save is rejected.
                CheckHasDetails(details, shippingOrderIds, statuss);
            }

            #endregion

            var results = new List<string>();

            var lockIds = new List<string>();

            // Each source order is locked by its id within this warehouse for as long as the using
            // block runs. A lock failure propagates out before any order is created.
            using (var locker = QuantumLockManagerProxy.GetQuantumLockManager("SaveProductionFeedOrder"))
            {
                locker.SetWhId(_wh.WH_GID);
                foreach (var shippingOrder in shippingOrders)
                {
                    try
                    {
                        locker.Init(shippingOrder.SHIPPING_ORDER_ID);
                        locker.Lock();
                        lockIds.Add(shippingOrder.SHIPPING_ORDER_ID);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                #region 服务调用

                var service = _unity.Resolve<IShippingOrderService>();

                // With auto-commit off, all CreateOrder calls are held for the single Commit
                // below. If one throws, Commit is not reached.
                service.SetIsAutoCommit(false);

                foreach (var id in lockIds)
                {
                    // lockIds was built from shippingOrders, so First always finds a match.
                    var cr = shippingOrders.First(p => p.SHIPPING_ORDER_ID == id);

                    // The new order keeps the source owner and a fixed set of SO_UDF fields, but
                    // is always a manual order in New status with the caller's goods status and
                    // remark.
                    var saveOrder = new ShippingOrderEditDTO
                    {
                        OWNER_ID = cr.OWNER_ID,
                        SKU_OWNER_ID = cr.OWNER_ID,
                        // 制定订单的来源为FromManual
                        ORDER_FROM_SC = OrderFromType.FromManual,
                        // 制定订单状态为new
                        ORDER_STATUS_SC = OrderStatus.New.ToString(),
                        CUSTOMER_STATUS_SC = customerStatusSc,
                        SO_REMARK = remark,
                        SO_UDF2 = cr.SO_UDF2,
                        SO_UDF3 = cr.SO_UDF3,
                        SO_UDF5 = cr.SO_UDF5,
                        SO_UDF6 = cr.SO_UDF6,
                        SO_UDF7 = cr.SO_UDF7,
                        SO_UDF16 = cr.SO_UDF16,
                        SO_UDF17 = cr.SO_UDF17,
                        SO_UDF18 = cr.SO_UDF18,
                        SO_UDF19 = cr.SO_UDF19,
                        SO_UDF22 = cr.SO_UDF22
                    };
                    // Maps the source kind to the new order type; any other kind leaves the type
                    // as an empty string.
                    switch (fromOrderType)
                    {
                        // 成品出
                        case FromOrderType.Shipping:
                            saveOrder.ORDER_TYPE_SC = "CSCBL";
                            break;
                        // 原材料
                        case FromOrderType.Warehouse:
                            saveOrder.ORDER_TYPE_SC = "CWWBL";
                            break;
                        default:
                            saveOrder.ORDER_TYPE_SC = "";
                            break;
                    }

                    // Only the details that survived the checks above are copied, with their
                    // ORDER_QTY unchanged.
                    var curDetails = details.Where(p => p.SHIPPING_ORDER_ID == id).ToList();
                    saveOrder.ShippingOrderDetailList = new List<ShippingOrderDetailEditDTO>();

                    foreach (var detail in curDetails)
                    {
                        var saveDetail = new ShippingOrderDetailEditDTO
                        {
                            OWNER_ID = detail.OWNER_ID,
                            SKU_OWNER_ID = detail.OWNER_ID,
                            SKU_ID = detail.SKU_ID,
                            ORDER_QTY = detail.ORDER_QTY
                        };

                        // Shipping sources additionally carry SOD_UDF2, 10 and 13; Warehouse
                        // sources carry LOT_ATTR10 and SOD_UDF28/29 instead.
                        if (fromOrderType == FromOrderType.Shipping)
                        {
                            saveDetail.SOD_UDF2 = detail.SOD_UDF2;
                            saveDetail.SOD_UDF10 = detail.SOD_UDF10;
                            saveDetail.SOD_UDF13 = detail.SOD_UDF13;
                        }

                        saveDetail.SOD_UDF17 = detail.SOD_UDF17;
                        saveDetail.SOD_UDF27 = detail.SOD_UDF27;
                        saveDetail.EXTERNAL_ORDER_ID = detail.EXTERNAL_ORDER_ID;
                        saveDetail.LOT_ATTR01 = detail.LOT_ATTR01;

                        if (fromOrderType == FromOrderType.Warehouse)
                        {
                            saveDetail.LOT_ATTR10 = detail.LOT_ATTR10;
                            saveDetail.SOD_UDF28 = detail.SOD_UDF28;
                            saveDetail.SOD_UDF29 = detail.SOD_UDF29;
                        }

                        saveOrder.ShippingOrderDetailList.Add(saveDetail);
                    }

                    // 保存
                    var result = service.CreateOrder(saveOrder);
                    // Results follow the lock order, one entry per source order.
                    results.Add(result);
                }

                // Auto-commit is restored before the batched commit.
                service.SetIsAutoCommit(true);
                service.Commit();

                #endregion
            }
            return results;
        }

        /// <summary>
        /// 检查来源单据
        /// </summary>
        public void CheckFromOrder(string id, string statuss, FromOrderType fromOrderType)
        {
            // id is a comma-separated list of shipping order ids.
            var orderIds = id.Split(",").ToList();
            var orders = _repo.GetByQuery<v_shipping_list>(p => orderIds.Contains(p.SHIPPING_ORDER_ID));

            // 检查出库单是否存在
            orders.CheckListExists(Tips.解析未能通过);

            // 检查单据状态及类型
            foreach (var order in orders)
            {
                CheckCannotOrderStatus(order.ORDER_STATUS_SC, OrderStatus.Cancelled);
                CheckOrderType(order.ORDER_TYPE_SC, fromOrderType);
            }

            // Unlike the save path, details are selected directly by the given statuses, and
            // nothing is loaded when the list is empty.
            if (!string.IsNullOrEmpty(statuss))
            {
                var statusList = statuss.Split(",").ToList();

                var details = _repo.GetByQuery<v_shipping_detail_list>(p => orderIds.Contains(p.SHIPPING_ORDER_ID)
                                                                            && statusList.Contains(p.ORDER_STATUS_SC.ToString()));

                FilterEdiFlag(details, orderIds);

                CheckHasDetails(details, orderIds, statuss);
            }
        }

        private void FilterEdiFlag(List<v_shipping_detail_list> details, List<string> orderIds)
        {
            // 检查出库单【明细】是否全部EDI导入
            var allEdiToDic = _repo.GetByQuery<shipping_pick_detail>(p => orderIds.Contains(p.SHIPPING_ORDER_ID) && p.PICK_UDF9 == "Y")
                .GroupBy(g => g.SHIPPING_ORDER_ID)
                .ToDictionary(k => k.Key, v => v.Select(s => s.ORDER_LINE_ID).Distinct().ToList());

            foreach (var id in orderIds)
            {
                // Orders without flagged picks get an empty list and keep all their details.
                var lineIds = allEdiToDic.ContainsKey(id) && allEdiToDic[id] != null && allEdiToDic[id].Any() ? allEdiToDic[id] : new List<decimal?>();
                if (lineIds != null && lineIds.Any())
                {
                    details.RemoveAll(p => p.SHIPPING_ORDER_ID == id && lineIds.Contains(p.LINE_ID));
                }
            }
        }

        /// <summary>
        /// 检查有无符合条件的明细
        /// </summary>
        private void CheckHasDetails(List<v_shipping_detail_list> details, List<string> orderIds, string statuss)
        {
            // Throws on the first order id with no remaining detail.
            foreach (var order in orderIds)
            {
                var curDetails = details.Where(p => p.SHIPPING_ORDER_ID == order).ToList();
                if (curDetails == null || !curDetails.Any())
                {
                    throw new BusinessException(C.R($"订单{order},没有符合条件的明细,请检查!"));
                }
            }
        }

        /// <summary>
        /// 查询条件
        /// </summary>
        public List<object> GetShippingSearchCondition(List<string> sodUdf13, List<string> locCategorySc, QueryModel queryModel)
        {
            // Returns an empty list rather than null when no pick passes the filters.
            var picks = GetFilterPicks(sodUdf13, locCategorySc, queryModel);

            if (picks == null || !picks.Any())
            {
                return new List<object>();
            }

            // Nulls become "" so that null and empty values collapse into one row. Anonymous types
            // compare by value, so Distinct removes rows whose seven fields all match.
            return picks.Select(p => new
            {
                LOT_ATTR01 = p.LOT_ATTR01 ?? "",
                PICK_UDF1 = p.PICK_UDF1 ?? "",
                PICK_UDF2 = p.PICK_UDF2 ?? "",
                PICK_UDF3 = p.PICK_UDF3 ?? "",
                SO_UDF6 = p.SO_UDF6 ?? "",
                EXTERNAL_ORDER_ID2 = p.EXTERNAL_ORDER_ID2 ?? "",
                CREATED_BY = p.CREATED_BY ?? ""
            }).Distinct().Cast<object>().ToList();
        }

        /// <summary>
        /// 获取过滤后的拣货记录
        /// </summary>
        private List<ShippingPickDetailQueryDTO> GetFilterPicks(List<string> sodUdf13, List<string> locCategorySc, QueryModel queryModel)
        {
            // The dynamic QueryModel conditions run in the database; a null ORDER_LINE_ID becomes
            // 0 in the DTO.
            List<ShippingPickDetailQueryDTO> picks =
                _repo.GetQueryableByQuery<v_shipping_pick_list>().Where(queryModel)
                    .Select(p => new ShippingPickDetailQueryDTO
                    {
                        PICK_ID = p.PICK_ID,
                        SHIPPING_ORDER_ID = p.SHIPPING_ORDER_ID,
                        ORDER_LINE_ID = p.ORDER_LINE_ID ?? default(decimal),
                        LOT_ATTR01 = p.LOT_ATTR01,
                        LOC = p.LOC,
                        SO_UDF6 = p.SO_UDF6,
                        EXTERNAL_ORDER_ID2 = p.EXTERNAL_ORDER_ID2,
                        CREATED_BY = p.CREATED_BY,
                    }).ToList();

            if (picks == null || !picks.Any()) return new List<ShippingPickDetailQueryDTO>();

            // The further filters run in memory over the already loaded picks.
            var pickQuery = picks.AsQueryable();

            // 过滤明细的 SOD_UDF13
            var orderIds = picks.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            var lineIds = picks.Select(p => p.ORDER_LINE_ID).Distinct().ToList();
            // Loads the detail rows whose order id and line id both appear among the picks; these
            // rows supply SOD_UDF13 for filtering and enrichment.
            var details = _repo.GetByQuery<shipping_detail_udf>(p => orderIds.Contains(p.SHIPPING_ORDER_ID) && lineIds.Contains(p.LINE_ID));

            if (sodUdf13 != null && sodUdf13.Any())
            {
                // Blank SOD_UDF13 is compared as "", so passing "" in sodUdf13 selects lines with
                // no value.
                details = details.Where(p => sodUdf13.Contains(string.IsNullOrWhiteSpace(p.SOD_UDF13) ? "" : p.SOD_UDF13)).ToList();

                // If no detail matches the requested values, no pick can match either.
                if (details == null || !details.Any()) return new List<ShippingPickDetailQueryDTO>();

                var filterOrderIds = details.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
                var filterLineIds = details.Select(p => p.LINE_ID).Distinct().ToList();

                // Each pick's order id and line id must both appear among the matching detail
                // rows.
                pickQuery = pickQuery.Where(p => filterOrderIds.Contains(p.SHIPPING_ORDER_ID) && filterLineIds.Contains((decimal)p.ORDER_LINE_ID));
            }

            // 过滤库位类型
            var locIds = picks.Select(p => p.LOC).Distinct().ToList();
            // Locations are loaded for every pick and kept, even without a category filter, for
            // the enrichment below.
            var locs = _repo.GetByQuery<location>(p => locIds.Contains(p.LOC));
            if (locCategorySc != null && locCategorySc.Any())
            {
                // Blank categories compare as "", the same as for SOD_UDF13.
                locs = locs.Where(p => locCategorySc.Contains(string.IsNullOrWhiteSpace(p.LOC_CATEGORY_SC) ? "" : p.LOC_CATEGORY_SC)).ToList();

                if (locs == null || !locs.Any()) return new List<ShippingPickDetailQueryDTO>();

                var filterLocIds = locs.Select(p => p.LOC).Distinct().ToList();

                pickQuery = pickQuery.Where(p => filterLocIds.Contains(p.LOC));
            }

            var result = pickQuery.ToList();
            if (result == null || !result.Any()) return new List<ShippingPickDetailQueryDTO>();

            // 用于获取名称
            var sysCodeTool = new SysCodeSetting(SysCodeSetting.LOC_CAREGORY_SC);

            // Each remaining pick receives its location category code in PICK_UDF1, its line's
            // SOD_UDF13 in PICK_UDF2 and the category's display name in PICK_UDF3.
            foreach (var pick in result)
            {
                var loc = locs.FirstOrDefault(p => p.LOC == pick.LOC);
                pick.PICK_UDF1 = loc?.LOC_CATEGORY_SC;

                var detail = details.FirstOrDefault(p => p.SHIPPING_ORDER_ID == pick.SHIPPING_ORDER_ID && p.LINE_ID == pick.ORDER_LINE_ID);
                pick.PICK_UDF2 = detail?.SOD_UDF13;

                // An empty category gives an empty name instead of a lookup.
                pick.PICK_UDF3 = string.IsNullOrEmpty(loc?.LOC_CATEGORY_SC) ? "" : sysCodeTool.GetDetailName(loc?.LOC_CATEGORY_SC);
            }

            return result;
        }
    }
}
