/*
 * Pushes the LPN detail rows of shipped outbound orders from the current warehouse to other
 * warehouses, and writes proof-of-delivery data onto shipping records.
 * SyncLpnDetailBySearchParameters loads the orders and maps each order's customer CUSTOMER_UDF2 to
 * the warehouses whose WHCONFIGUDF1 matches. It groups the orders' lpn_detail rows by target
 * warehouse GID, then has SyncLpnDetail insert and commit copies inside a child container for each
 * warehouse. Only orders that no warehouse failed get SO_UDF14 set to "Y" in the source warehouse.
 * UpdateShippingOrderByPodInfo bulk-loads orders, detail lines and shipping history, applies each
 * POD item to them, and commits once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.UDF;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Tools;
using static Quantum.FrameWorkCore.BaseClass.Service.BaseService;
using System;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns nothing, and its outer catch only logs, so a caller cannot tell a failed run
        /// from a successful one.
        /// </summary>
        public void SyncLpnDetailBySearchParameters(SearchParameters searchParameters, IWmsWorkContext unity, string tansactionId)
        {
            try
            {
                //设置事务ID
                if (!string.IsNullOrEmpty(tansactionId))
                {
                    // The transaction id is applied only when one is given; a null or empty id
                    // leaves the logging context unchanged.
                    LogEx.SetTransactionId(tansactionId);
                }
                // These come from the source warehouse's context, so the SO_UDF14 updates below
                // belong to the unit of work committed at the end.
                var whConfig = unity.Resolve<WHConfigQueryDTO>();
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var vShippingCrud = unity.Resolve<CrudRepository<v_shipping_list>>();
                var shippingUdfCrud = unity.Resolve<CrudRepository<shipping_udf>>();
                var lpnDetailCrud = unity.Resolve<CrudRepository<lpn_detail>>();

                // These default statuses are used only when the caller's query has no
                // ORDER_STATUS_SC condition, so a caller's own status filter takes precedence.
                var status = new List<int> { OrderStatus.PartShipped, OrderStatus.Shipped, OrderOptionStep.Closed };//需要下发的订单状态
                // The default conditions are added to the caller's searchParameters object itself,
                // so a caller that reuses it will see them.
                if (!searchParameters.QueryModel.Items.Any(x => x.Field == "ORDER_STATUS_SC"))
                {
                    searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "ORDER_STATUS_SC", Method = QueryMethod.In, Value = status.ToArray() });
                }

                //没有下发的订单
                if (!searchParameters.QueryModel.Items.Any(x => x.Field == "SO_UDF14"))
                {
                    // This default acts on SO_UDF14, which is the flag this method sets to "Y"
                    // after a successful push; it is added only when the caller has not set its
                    // own SO_UDF14 condition.
                    searchParameters.QueryModel.Items.Add(new ConditionItem { Field = "SO_UDF14", Method = QueryMethod.IfNull, Value = "Y" });
                }

                // Only the orders returned by this query are handled in this run.
                var orderList = vShippingCrud.GetByPage(searchParameters, "", true).ToList();

                var orderListSoId = orderList.Select(x => x.SHIPPING_ORDER_ID).ToList();

                LogEx.LogInfo($"仓库{whConfig.WH_ID}获取到出库订单:{string.Join(",", orderListSoId.ToArray())}");
                var user = UserContext.GetLoginUser();
                LogEx.LogInfo("user.TTID:" + user.TTID + " ");
                // The warehouse list is fetched for a fixed account name; an empty list is only
                // logged, and every order then falls into the no-target branch below.
                List<DTO_WMS_WAREHOUSE_INFO> allWhs = SCMRoleManageClinet.GetInstance().GetWmsWareHouses("DWCADMIN");
                if (allWhs.IsEmpty())
                {
                    LogEx.LogInfo("获取仓库信息为空。。。。。。");
                }

                // An order sent to several warehouses can land in both lists, which is why
                // failures are subtracted before flagging.
                var successIds = new List<string>();
                var failedIds = new List<string>();
                if (orderList.Count > 0)
                {
                    // Keyed by target WH_GID, each entry gathers the lpn_detail rows of every
                    // order routed to that warehouse.
                    Dictionary<string, List<lpn_detail>> wStockIfnoes = new Dictionary<string, List<lpn_detail>>();

                    // Messages accumulate across orders, and each log call writes the whole text
                    // so far, so later log lines repeat earlier ones.
                    string noCustomerWhids = "";//没有配置客户的出库订单
                    foreach (var orderin in orderList)
                    {
                        // The customer is read through a class member rather than a repository
                        // resolved from unity.
                        var customerInfo = _customerCrud.GetByID(orderin.CUSTOMER_ID);
                        if (customerInfo == null)
                        {
                            noCustomerWhids += "出库单" + orderin.SHIPPING_ORDER_ID + "对应的客户" + orderin.CUSTOMER_ID + "不存在";
                            LogEx.LogInfo(noCustomerWhids);
                            continue;
                        }

                        //判断客户的自定义2是否存在
                        if (string.IsNullOrEmpty(customerInfo.CUSTOMER_UDF2))
                        {
                            noCustomerWhids += "出库单" + orderin.SHIPPING_ORDER_ID + "对应的客户" + orderin.CUSTOMER_ID + "信息的工厂代码【自定义2】不能为空";
                            LogEx.LogInfo(noCustomerWhids);
                            continue;
                        }
                        // Routing rule: a warehouse qualifies when its WHCONFIGUDF1 equals the
                        // customer's CUSTOMER_UDF2, so two warehouses sharing that value each
                        // receive the order's rows.
                        List<DTO_WMS_WAREHOUSE_INFO> targetWms = allWhs.Where(x => x.WHCONFIGUDF1 == customerInfo.CUSTOMER_UDF2).ToList();
                        if (targetWms == null || !targetWms.Any())
                        {
                            noCustomerWhids += $"仓库{whConfig.WH_ID}出库单{orderin.SHIPPING_ORDER_ID},客户:{customerInfo.CUSTOMER_ID},逻辑仓:{customerInfo.CUSTOMER_UDF2},目标仓库{orderin.DEST_WH_ID}不存在或没有权限；";
                            LogEx.LogInfo(noCustomerWhids);
                            continue;
                        }

                        // Runs one query per order, loading that order's rows from the source
                        // warehouse.
                        var wsInfo = lpnDetailCrud.GetByQuery(x => orderin.SHIPPING_ORDER_ID == x.SHIPPING_ORDER_ID, true, true).ToList();

                        LogEx.LogInfo($"仓库{whConfig.WH_ID}获取到出库订单{orderin.SHIPPING_ORDER_ID} 待同步lpn_detail数据{wsInfo.Count}行记录");
                        // An order with no LPN rows is skipped; it never reaches successIds, so
                        // its SO_UDF14 stays unset.
                        if (wsInfo.IsEmpty()) continue;
                        foreach (var wh in targetWms)
                        {
                            if (wStockIfnoes.ContainsKey(wh.WH_GID))
                            {
                                wStockIfnoes[wh.WH_GID].AddRange(wsInfo);
                            }
                            else
                            {
                                // Each warehouse stores its own copy of the list, so a later
                                // AddRange on that key appends only to that warehouse's rows.
                                wStockIfnoes.Add(wh.WH_GID, new List<lpn_detail>(wsInfo));
                            }
                        }
                    }

                    // Each warehouse has its own try, so one failing warehouse does not stop the
                    // pushes to the others.
                    foreach (var whInfo in wStockIfnoes)
                    {

                        try
                        {

                            // The child container is created for the warehouse key, and the using
                            // block disposes it once that warehouse's push ends.
                            using (IWorkContextScope childScope = UnityTool.GetCreateChildContainer(whInfo.Key))
                            {
                                IWmsWorkContext childUnity = childScope.WorkContext as IWmsWorkContext;
                                // Builds fresh rows rather than reusing the loaded ones.
                                // RECEIPT_EXTERNAL_ID takes the source order's EXTERNAL_ORDER_ID,
                                // and the lookup finds its order because the rows were loaded by
                                // an id taken from orderList. GUID and audit fields are left for
                                // SyncLpnDetail to fill.
                                var dataList = whInfo.Value.Select(lpnDetail =>
                                    new lpn_detail
                                    {
                                        RECEIPT_EXTERNAL_ID = orderList.FirstOrDefault(a => a.SHIPPING_ORDER_ID == lpnDetail.SHIPPING_ORDER_ID)
                                            .EXTERNAL_ORDER_ID,
                                        LPN_ID = lpnDetail.LPN_ID,
                                        CASE_ID = lpnDetail.CASE_ID,
                                        STATUS = lpnDetail.STATUS,
                                        LPN_DUDF1 = lpnDetail.LPN_DUDF1,
                                        LPN_DUDF2 = lpnDetail.LPN_DUDF2,
                                        LPN_DUDF3 = lpnDetail.LPN_DUDF3,
                                        LPN_DUDF4 = lpnDetail.LPN_DUDF4,
                                        LPN_DUDF5 = lpnDetail.LPN_DUDF5,
                                        LPN_DUDF6 = lpnDetail.LPN_DUDF6,
                                        LPN_DUDF7 = lpnDetail.LPN_DUDF7,
                                        LPN_DUDF8 = lpnDetail.LPN_DUDF8,
                                        LPN_DUDF9 = lpnDetail.LPN_DUDF9,
                                        LPN_DUDF10 = lpnDetail.LPN_DUDF10,
                                        TO_LPN_ID = lpnDetail.TO_LPN_ID,
                                        TO_CASE_ID = lpnDetail.TO_CASE_ID,
                                        OWNER_ID = lpnDetail.OWNER_ID,
                                        SKU_ID = lpnDetail.SKU_ID,
                                        SKU_NAME = lpnDetail.SKU_NAME,
                                        PRODUCT_LINE = lpnDetail.PRODUCT_LINE,
                                        PRODUCT_SHIFT = lpnDetail.PRODUCT_SHIFT,
                                        SAP_LOT_NO = lpnDetail.SAP_LOT_NO,
                                        PRODUCT_LOT_NO = lpnDetail.PRODUCT_LOT_NO
                                    }).ToList();

                                try
                                {
                                    // Resolving the service from the child container makes the
                                    // insert and commit run against the target warehouse's unit of
                                    // work, not the source one.
                                    var rtnResult = childUnity.Resolve<BaseInfoService>()
                                        .SyncLpnDetail(dataList, childUnity);
                                    LogEx.LogInfo("仓库" + whInfo.Key + "，" + JsonConvert.JsonSerializer(rtnResult, false));
                                    LogEx.LogInfo($"仓库{whInfo.Key}同步:{dataList.Count}");
                                    // An order id is added once per LPN row; the duplicates do no
                                    // harm because Except and Contains below treat ids as a set.
                                    successIds.AddRange(whInfo.Value.Select(x => x.SHIPPING_ORDER_ID));
                                }
                                catch (Exception exSave)
                                {
                                    // An insert or commit failure in the target marks all of this
                                    // warehouse's orders as failed.
                                    LogEx.LogError("exSave：保存错误信息：" + exSave.Message, exSave);
                                    failedIds.AddRange(whInfo.Value.Select(x => x.SHIPPING_ORDER_ID));
                                }
                            }
                        }
                        catch (Exception exs)
                        {
                            // This catch covers failures that happen before the insert, such as
                            // creating the scope or building dataList.
                            LogEx.LogError($"目标仓库{whInfo.Key}同步失败：" + ExceptionExtHelper.GetExMsg(exs));
                            LogEx.LogError(exs);
                            failedIds.AddRange(whInfo.Value.Select(x => x.SHIPPING_ORDER_ID));
                        }
                    }
                    //udf14重新赋值 是否下发
                    successIds = successIds.Except(failedIds).ToList();
                    // Only the shipping_udf rows of fully successful orders are loaded and set to
                    // "Y".
                    var udfs = shippingUdfCrud.GetByQuery(x => successIds.Contains(x.SHIPPING_ORDER_ID), true, false);
                    foreach (var udf in udfs)
                    {
                        udf.SO_UDF14 = "Y";
                        shippingUdfCrud.Update(udf);
                    }
                    // The target warehouses committed their inserts before this point, so a
                    // failure here does not undo them; the outer catch only logs it.
                    uow.Commit(true);
                }
                LogEx.LogInfo($"仓库{whConfig.WH_ID}"+ "同步完成");
            }
            catch (Exception exs)
            {
                LogEx.LogError("exs：错误信息：" + exs.Message, exs);
            }
        }

        /// <summary>
        /// Returns one SyncResult per input item, in input order, and commits all changes once at
        /// the end.
        /// </summary>
        public List<SyncResult> UpdateShippingOrderByPodInfo(List<ShippingOrderPodArgsDTO> data, IWmsWorkContext unity)
        {
            List<SyncResult> result = new List<SyncResult>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var baseDao = unity.Resolve<CrudRepositoryBase>();
            #region 获取相关数据
            // Orders, detail lines and history are each loaded in one query up front, so the loop
            // below does no per-item queries for them.
            var extOrderIds = data.Select(x => x.externalOrderId).Distinct().ToList();
            List<v_shipping_list> allDataSo = baseDao.GetByQuery<v_shipping_list>(x => extOrderIds.Contains(x.EXTERNAL_ORDER_ID), true, false);
            var shippingOrderIds = allDataSo.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();

            List<shipping_order_detail> allShippingOrderDetail = baseDao.GetByQuery<shipping_order_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID), true, false);
            // The edits to these history rows change the loaded objects directly, with no Update
            // call before the commit.
            List<shipping_detail_history> context = baseDao.GetByQuery<shipping_detail_history>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID), true, false);
            #endregion
            foreach (var item in data)
            {
                var finishShippingOrders = allDataSo.FindAll(x => x.EXTERNAL_ORDER_ID == item.externalOrderId);
                // soUdf26 narrows the matches only when the item supplies a value; otherwise every
                // order with that external id is processed.
                if (!item.soUdf26.IsEmpty())
                {
                    finishShippingOrders = finishShippingOrders.FindAll(s => s.SO_UDF26 == item.soUdf26);
                }
                if (finishShippingOrders.Any())
                {
                    string errMsgPod = string.Empty;
                    foreach (var order in finishShippingOrders)
                    {
                        // Like the history rows, this shipping_udf row is edited directly with no
                        // Update call.
                        var singUdf = baseDao.GetByID<shipping_udf>(order.SHIPPING_ORDER_ID);
                      

                        if (item.signDate.HasValue)
                        {
                            // The sign date is stored as text to the minute, so seconds are
                            // dropped. It is set before the detail check, so it is saved even when
                            // the item's result is "N".
                            singUdf.SO_UDF11 = item.signDate.Value.ToString("yyyy-MM-dd HH:mm");
                        }
                        // A detail line must match the order and the item's SKU, external order id
                        // and external line id.
                        var objShippingOrderDetail = allShippingOrderDetail.FindAll(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).FindAll(x => x.SKU_ID == item.skuId && x.EXTERNAL_ORDER_ID == item.externalOrderId && x.EXTERNAL_LINE_ID == item.externalLineId);
                        if (objShippingOrderDetail.Any())
                        {
                            foreach (var detail in objShippingOrderDetail)
                            {
                                // History rows must also match the batch number through
                                // EXTERNAL_LOT; when none match, nothing changes, yet the item is
                                // still reported "Y".
                                var shipping = context.Where(x => x.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && x.ORDER_LINE_ID == detail.LINE_ID && x.EXTERNAL_LOT == item.batchNo).ToList();
                                if (!shipping.IsEmpty())
                                {
                                    shipping.ForEach(p =>
                                    {
                                        // Empty input fields leave the existing history values as
                                        // they are.
                                        if (!string.IsNullOrEmpty(item.signQty))
                                        {
                                            p.SDH_UDF1 = item.signQty;
                                        }
                                        if (!string.IsNullOrEmpty(item.isQp))
                                        {
                                            p.SDH_UDF2 = item.isQp;
                                        }
                                        if (!string.IsNullOrEmpty(item.reason))
                                        {
                                            p.SDH_UDF3 = item.reason;
                                        }
                                    });
                                }
                            }
                        }
                        else
                        {
                            // The SKU is appended once per order that lacks the line, so two such
                            // orders give the SKU twice, each followed by a comma.
                            errMsgPod += item.skuId + ",";
                        }
                    }
                    if (string.IsNullOrEmpty(errMsgPod))
                    {
                        result.Add(new SyncResult
                        {
                            DATA = item,
                            DATA_ID = item.externalOrderId,
                            IS_OK = "Y",
                        });
                    }
                    else
                    {
                        result.Add(new SyncResult
                        {
                            DATA = item,
                            DATA_ID = item.externalOrderId,
                            IS_OK = "N",
                            ERROR_MSG = errMsgPod+ C.R("WebApiService_000415"), 
                        });
                    }
                }
                else
                {
                    // Reported as "N" when no order matches the external id, or the soUdf26 filter
                    // when one is given.
                    result.Add(new SyncResult
                    {
                        DATA = item,
                        DATA_ID = item.externalOrderId,
                        IS_OK = "N",
                        ERROR_MSG = C.R("WebApiService_000416"),
                    });
                    continue;
                }
            }
            // A single commit saves every item's edits, including sign dates on items reported as
            // "N".
            uow.Commit(true);

            return result;
        }

        /// <summary>
        /// Saves the LPN detail rows copied from the shipping warehouse into the warehouse of the
        /// given context (each row a new GUID, created fields filled) and commits; one result row a
        /// saved LPN detail.
        /// </summary>
        private List<SyncResult> SyncLpnDetail(List<lpn_detail> rows, IWmsWorkContext unity)
        {
            rows.ForEach(row =>
            {
                // A new GUID is set for every row before AutoFillModelData fills the remaining
                // audit fields for this context.
                row.GUID = Quantum.FrameWorkCore.Other.GuidTool.Next();
                CommonMethod.AutoFillModelData(row, unity);
            });
            // All rows go in one batch insert and are committed to the unit of work of the given
            // context, which is the target warehouse's when called from the push above.
            unity.Resolve<CrudRepositoryBase>().BatchInsert(rows.ToArray());
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
            // Each row is reported as OK once the commit returns, keyed by LPN_ID and CASE_ID; the
            // push above uses the list only for logging.
            return rows.Select(row => new SyncResult { DATA_ID = row.LPN_ID, DATA_LINE_ID = row.CASE_ID, IS_OK = "Y", ERROR_MSG = "" }).ToList();
        }
    }
}
