/*
 * Validates and saves imported SKU pallet settings row by row, and runs scheduled outbound
 * work-order steps for batches of shipping orders. UpdateWmsProcessExecution reads step-extension
 * rows by button name and groups them by check function. For each group it narrows down to orders
 * that still have an unfinished matching step, then builds one shipping-order search. It passes
 * that search to AddConverge or AutoAllocateInvCheck by comparing the function name with localized
 * resource strings. AddConverge gives each new, unassigned order a free convergence location and
 * completes its step, using one database transaction per order; AutoAllocateInvCheck sends the
 * orders to allocation and logs the failures.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonServers;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Infrastructure.Config;
using Quantum.FrameWorkCore.Infrastructure.UploadExcelToOSS;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Rule;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Work;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService ,IInternalBaseInfoService
    {
        /// <summary>    
        ///  导入sku设置
        /// </summary>
        /// <param name="paramOperation"></param>
        /// <param name="paramObjs"></param>
        /// <param name="unityContainer"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public List<object> SkuLpnSettingImport(string paramOperation, List<SkuLpnSettingImportDto> paramObjs, IWmsWorkContext unityContainer, DTO_LOGIN_USER_INFO user)
        {
            // Each error entry is a two-item list holding the rejected row and its message; rows
            // that pass both checks and save add nothing.
            List<object> errDatas = new List<object>();
            foreach (var param in paramObjs)
            {
                // Blank or whitespace-only strings count as missing, and a STANDARD_NUMBER of 0
                // also counts as missing, so a row with quantity 0 is rejected here.
                if (string.IsNullOrWhiteSpace(param.OWNER_ID) || string.IsNullOrWhiteSpace(param.SKU_ID) || string.IsNullOrWhiteSpace(param.VENDORID) || string.IsNullOrWhiteSpace(param.LPN_CODE) || param.STANDARD_NUMBER == 0)
                {
                    errDatas.Add(new List<object> { param, C.R("必填项不能为空!") });
                    continue;
                }
                // The comparison is ordinal and case-sensitive, so "P1" against "p1" passes this
                // check.
                if (param.LPN_CODE == param.SKU_ID)
                {
                    errDatas.Add(new List<object> { param, C.R("托盘代码和货品代码不能相同!") });
                    continue;
                }
                var skuLpnSetting = AutoMapperTool.Map<SkuLpnSettingImportDto, SkuLpnSettingEditDTO>(param);

                // Each row is saved by its own call, so a failed row doesn't stop the rows after
                // it.
                WebApiResult rNew = SaveSkuLpnSetting(skuLpnSetting, unity, user);
                // Any result other than "Y" counts as a failure, and the save's own ERROR_MSG
                // becomes the row's message.
                if (rNew.EXEC_RESULT != "Y")
                {
                    errDatas.Add(new List<object> { param, rNew.ERROR_MSG });
                }
            }
            // An empty list means every row was accepted; empty input also gives an empty list.
            return errDatas;
        }

        public static SearchParameters SimpleSearchParameters
        {
            get
            {
                // A new object is built on each get, so a caller that adds conditions or changes
                // paging doesn't affect other callers.
                return new SearchParameters
                {
                    PageInfo = new PageInfo
                    {
                        CurrentPage = 1,
                        IsPaging = true,
                        PageSize = 200,
                        SortDirection = "",
                        SortField = "",
                        TotalCount = 10
                    }
                };
            }
        }

        /// <summary>
        /// TYPE_NAME, OWNERS and ORDER_TYPE are comma-separated lists, and empty OWNERS or
        /// ORDER_TYPE adds no filter. The result is a localized message: one resource when no
        /// extension rows match, another once all groups have run.
        /// </summary>
        public string UpdateWmsProcessExecution(WHConfigQueryDTO wh, IWmsWorkContext unity,string OWNERS,string ORDER_TYPE,string TYPE_NAME, string transactionId = null)
        {
            // Reusing the caller's id, or taking the current one, makes every log line of this run
            // carry the same transaction id.
            if (string.IsNullOrEmpty(transactionId))//版本为空时取当前方法执行的全局唯一Id
            {
                transactionId = LogEx.GetTransactionId();
            }
            LogEx.SetTransactionId(transactionId);
            var shippingOrderProcessCRUD = unity.Resolve<CrudRepository<shipping_process>>();//客户订单工单 
            var orderListCRUD = unity.Resolve<CrudRepository<shipping_process_list>>();//订单操作步骤
            var ownerOpUdfCRUD = unity.Resolve<CrudRepository<owner_op_setting_udf>>();//工单扩展
            var shippingOrderCRUD = unity.Resolve<CrudRepository<shipping_order>>();  //订单表    
            var OutboundCommon = unity.Resolve<OutboundCommonMethod>();//出库公共方法
            var op = unity.Resolve<CrudRepository<owner_op_setting>>(); //订单类型工作流程设定
            var locationUDF = unity.Resolve<CrudRepository<location_converge>>();
            // Split doesn't trim, so "A, B" yields " B", which only matches a BUTTON_NAME that
            // starts with a space.
            var billTypeList = TYPE_NAME.Split(',').ToList();
            List<owner_op_setting_udf> ownerOpUdfList1 = ownerOpUdfCRUD.GetByQuery(s => billTypeList.Contains(s.BUTTON_NAME),true)?.ToList();//工单扩展
            if (ownerOpUdfList1 == null || !ownerOpUdfList1.Any())
            {
                LogEx.LogInfo(C.R("WebApiService_000088") + ":" + TYPE_NAME);
                return C.R("WebApiService_000089!");
            }
            // One pass runs per distinct CHECK_FUNCTION; for example, three rows spread over two
            // functions give two passes.
            var tmp = ownerOpUdfList1.GroupBy(o => o.CHECK_FUNCTION).ToList();
            foreach (var functionKV in tmp)//单据类型分别处理
            {
                var functionName = functionKV.Key;
                var ownerOpUdfList = functionKV.ToList();
                // These GUIDs link the group's extension rows to their owner_op_setting rows.
                var ownerOpUdfCodeList = ownerOpUdfList.Select(p => p.OOPS_GUID).ToList();//工单扩展
                var queryparameters = new SearchParameters();
                if (!string.IsNullOrEmpty(OWNERS))
                {
                    queryparameters.QueryModel.Items.Add(new ConditionItem()
                    {
                        Field = "OWNER_ID",
                        Method = QueryMethod.Contains,
                        Value = OWNERS.Split(',').ToList()
                    });
                }
                queryparameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "OOPS_GUID",
                    Method = QueryMethod.Contains,
                    Value = ownerOpUdfCodeList
                });
                var opsettingList = op.GetByPage(queryparameters).ToList();//订单类型工作流程设定
                if (opsettingList != null && opsettingList.Any())
                {
                    // The owners of the matched settings later limit which shipping orders are
                    // picked.
                    var ownerkv = opsettingList.Select(oo => oo.OWNER_ID).ToList();
                    var opSettingCodeList = opsettingList.Select(oo => oo.OOPS_GUID).ToList();
                    var shippingOrderProcesssList = shippingOrderProcessCRUD.GetByQuery(o => opSettingCodeList.Contains(o.OOPS_GUID),true)?.ToList();
                    if (shippingOrderProcesssList != null && shippingOrderProcesssList.Any())
                    {
                        var shippingOrderkv = shippingOrderProcesssList.Select(s => s.ORDER_ID).ToList();
                        // The step code is stored as text and parsed through decimal, so "20" and
                        // "20.0" both give 20. A non-numeric code throws, and nothing in this
                        // method catches it.
                        var step = ownerOpUdfList.Select(i => Convert.ToInt32(Convert.ToDecimal(i.EXECUTE_STEP_CODE))).ToList();
                        // Only orders with a matching step not at status 30 go on. An order
                        // appears once for each such step, so orderList may contain repeated ids.
                        var processkv = orderListCRUD.GetByQuery(p => shippingOrderkv.Contains(p.ORDER_ID) && step.Contains(p.EXECUTE_OPSTEP_SC) && p.PROCESS_STATUS != 30,true)?.ToList();
                        if (processkv != null && processkv.Any())
                        {
                            var orderList = processkv.Select(s => s.ORDER_ID).ToList();
                            var orderTypeList = new List<string>();
                            if (!string.IsNullOrEmpty(ORDER_TYPE))
                            {
                                orderTypeList = ORDER_TYPE.Split(',').ToList();
                            }
                            // A new search object is built for each group, so the conditions the
                            // callees add to it stay within this pass.
                            SearchParameters queryparameters1 = new SearchParameters();
                            queryparameters1.QueryModel.Items.Add(new ConditionItem()
                            {
                                Field = "SHIPPING_ORDER_ID",
                                Method = QueryMethod.Contains,
                                Value = orderList
                            });
                            queryparameters1.QueryModel.Items.Add(new ConditionItem()
                            {
                                Field = "OWNER_ID",
                                Method = QueryMethod.Contains,
                                Value = ownerkv
                            });
                            if (orderTypeList.Any()) 
                            {
                                queryparameters1.QueryModel.Items.Add(new ConditionItem
                                {
                                    Field = "ORDER_TYPE_SC",
                                    Method = QueryMethod.Contains,
                                    Value = orderTypeList
                                });
                            }
                            // The callees read orders with this page setting: page 1, size 500.
                            queryparameters1.PageInfo = new PageInfo {CurrentPage = 1,PageSize=500 };

                            //按函数处理
                            if (functionName == C.R("WebApiService_000090"))
                            {
                                // The function name is passed on and compared with CHECK_FUNCTION
                                // inside.
                                AddConverge(wh, unity, functionName, queryparameters1);
                            }
                            else if (functionName == C.R("WebApiService_000091"))
                            {
                                AutoAllocateInvCheck(functionName, wh, queryparameters1);
                            }
                            else
                            {
                                // A function name that matches neither resource is only logged,
                                // and its group is skipped.
                                LogEx.LogError(string.Format(C.R("WebApiService_000092"), functionName));
                            }
                        }
                    }
                }
            }

            // Reached whether or not any order was found or processed.
            return C.R("WebApiService_000093!");
        }

        /// <summary>
        /// TYPE_NAME here receives the check-function name and is used to pick this order's
        /// extension row.
        /// </summary>
        private void AddConverge(WHConfigQueryDTO wh, IWmsWorkContext unity, string TYPE_NAME,SearchParameters queryparameters1)
        {
            var shippingOrderProcessCRUD = unity.Resolve<CrudRepository<shipping_process>>(); //客户订单工单      
            var orderListCRUD = unity.Resolve<CrudRepository<shipping_process_list>>(); //订单操作步骤 
            var ownerOpUdfCRUD = unity.Resolve<CrudRepository<owner_op_setting_udf>>(); //工单扩展
            var shippingOrderCRUD = unity.Resolve<CrudRepository<shipping_order>>(); //订单表    
            var OutboundCommon = unity.Resolve<OutboundCommonMethod>();//出库公共方法
            var locationUDF = unity.Resolve<CrudRepository<location_converge>>();
            // A value list of null and "" selects orders that have no convergence location yet.
            queryparameters1.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "LOC_CONVERGE",
                Method = QueryMethod.Contains,
                Value = new List<string> { null, "" }
            });
            //状态为待运行的
            queryparameters1.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "ORDER_STATUS_SC",
                Method = QueryMethod.Equal,
                Value = OrderStatus.New
            });
            List<shipping_order> shippingOrderList = shippingOrderCRUD.GetByPage(queryparameters1).ToList(); //订单表 
            if (shippingOrderList != null && shippingOrderList.Any())
            {
                foreach (var shippingOrder in shippingOrderList)
                {
                    // A new unit of work and transaction per order means a failure rolls back only
                    // that order.
                    var trans = unity.Resolve<UnitOfWork<scmwmsContext>>();
                    var tranInstance = trans.DataContext.Database.BeginTransaction();
                    try
                    {
                        string orderId = shippingOrder.SHIPPING_ORDER_ID;
                        #region  没有集合点数据
                        // Read inside the loop so each order sees the locations' current status;
                        // only active locations at status 10 are candidates.
                        var locationList = locationUDF.GetByQuery(l => l.LOC_CONVERGE_STATUS == 10 && l.IS_ACTIVE == "Y", true)?.ToList();
                        if (locationList == null || locationList.Any() == false)
                        {
                            LogEx.LogInfo(C.R("WebApiService_000096!"));
                            // This return ends the whole run, not just this order; the finally
                            // block still disposes the open transaction, and the remaining orders
                            // wait for a later run.
                            return;
                        }
                        #endregion
                        var status = new List<string> { "", null };
                        // Reading the order again by id, still without a location, skips an order
                        // that got one after the page was read.
                        var orderData = shippingOrderCRUD.GetByQuery(s => s.SHIPPING_ORDER_ID == orderId && status.Contains(s.LOC_CONVERGE), true)?.FirstOrDefault();//订单
                        if(orderData == null)
                        {
                            continue;
                        }
                        // No ordering is applied, so which free location is chosen depends on the
                        // order the query returns them in.
                        var location = locationList.FirstOrDefault();
                        // The location is set on the order and marked taken before the step checks
                        // below; if a later check hits continue, the changes are not committed
                        // here, and they may be saved with a later order's commit.
                        orderData.LOC_CONVERGE = location.LOC_CONVERGE;
                        location.LOC_CONVERGE_STATUS = 30;
                        // If an order has several work orders, only the first one returned is
                        // used.
                        var shippingOrderProcesss = shippingOrderProcessCRUD.GetByQuery(o => orderId == o.ORDER_ID,true)?.FirstOrDefault();//客户单据工单
                        if (shippingOrderProcesss == null)
                        {
                            LogEx.LogInfo(string.Format(C.R("WebApiService_000097"), shippingOrder.SHIPPING_ORDER_ID));
                            continue;
                        }
                        // Steps are sorted by SEQ_NO, and this list is later passed to the
                        // operation-flow computation.
                        var shippingOrderProccessList = orderListCRUD.GetByQuery(q => q.ORDER_ID == orderId,true).OrderBy(o => o.SEQ_NO).ToList();//订单操作步骤
                        // The extension row must match both the check function and this order's
                        // OOPS_GUID.
                        var ownerOpUdf = ownerOpUdfCRUD.GetByQuery(q => q.CHECK_FUNCTION == TYPE_NAME && q.OOPS_GUID == shippingOrderProcesss.OOPS_GUID,true)?.FirstOrDefault();//工单扩展
                        var houseConfig = wh.WH_ID;
                        if (ownerOpUdf == null)
                        {
                            LogEx.LogInfo(string.Format(C.R("WebApiService_000098"), shippingOrder.SHIPPING_ORDER_ID));
                            continue;
                        }
                        var stepcode = Convert.ToInt32(Convert.ToDecimal(ownerOpUdf.EXECUTE_STEP_CODE));
                        // Its return value isn't used; an exception it throws goes to the catch
                        // block and rolls back this order.
                        CommonMethod.CheckShippingOrderStatus(orderId, stepcode, false, true, houseConfig);
                        // If the order has no step with this code, the location assignment is
                        // still committed, with no step change and no operation record.
                        var currentprocess1 = shippingOrderProccessList.FirstOrDefault(f => f.ORDER_ID == orderId && f.EXECUTE_OPSTEP_SC == stepcode);//找操作步骤
                        var shippingOrderProccessSet1 = shippingOrderProccessList.FindAll(p => p.ORDER_ID == orderId).ToList();//订单操作步骤
                        if (currentprocess1 != null)
                        {
                            currentprocess1.PROCESS_STATUS = ProcessStatus.Complete; //更新步骤状态未已完成
                            currentprocess1.EXECUTE_E_DATE = DateTime.Now;
                            // An existing start time is kept; a step never started gets the same
                            // start and end time.
                            currentprocess1.EXECUTE_B_DATE = currentprocess1.EXECUTE_B_DATE == null ? DateTime.Now : currentprocess1.EXECUTE_B_DATE;
                            orderListCRUD.Update(currentprocess1);
                            // The flow is recomputed from all of the order's steps after this step
                            // is set to complete.
                            shippingOrderProcesss.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderId, shippingOrderProcesss.ORDER_OPERATION_FLOW, shippingOrderProccessSet1, "OT", false);//更新订单工单操作状态流
                            shippingOrderProcesss.LAST_STATUS = orderData.ORDER_STATUS_SC;
                            // Passing trans puts the operation record in the same unit of work, so
                            // it commits or rolls back together with the step.
                            OutboundCommon.ShippingOrderOperationNew(currentprocess1.ORDER_ID, "", currentprocess1.EXECUTE_OPSTEP_DESCR, "", "WebApiService_000099", unity, trans);
                        }
                        // The unit of work commit writes the tracked changes first; then the
                        // database transaction is committed.
                        trans.Commit(true);
                        tranInstance.Commit();
                    }
                    catch (Exception ex)
                    {
                        // The failing order is logged with its id and message, its transaction is
                        // rolled back, and the loop moves on to the next order.
                        LogEx.LogError(string.Format(C.R("WebApiService_000100"), shippingOrder.SHIPPING_ORDER_ID, ex.Message));
                        tranInstance.Rollback();
                    }
                    finally
                    {
                        // Disposing here also closes a transaction left uncommitted by a continue
                        // or the early return.
                        tranInstance.Dispose();
                    }
                }
            }
            else
            {
                // No new, unassigned order matched the search; this is logged as an error with the
                // function name.
                LogEx.LogError(string.Format(C.R("WebApiService_000095!"), TYPE_NAME));
            }
        }




        /// <summary>
        /// Scheduled step "auto allocate": the New orders the search selects are allocated through
        /// OutboundInfoService.AutoAllocate, which checks their stock; the failures are logged.
        /// </summary>
        private void AutoAllocateInvCheck(string functionName, WHConfigQueryDTO wh, SearchParameters queryparameters)
        {
            // The condition is added to the caller's search object, on top of its order id, owner
            // and order-type conditions.
            queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = "ORDER_STATUS_SC", Method = QueryMethod.Equal, Value = OrderStatus.New });
            // The container is built from the warehouse config; wh is passed by ref, so this call
            // can replace it.
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var orderIds = unity.Resolve<CrudRepository<shipping_order>>().GetByPage(queryparameters).Select(s => s.SHIPPING_ORDER_ID).ToList();
            // With no matching orders, allocation isn't called and nothing is logged.
            if (orderIds.Count == 0)
            {
                return;
            }
            // All ids go into one call as one comma-joined string; for example, SO1 and SO2 become
            // "SO1,SO2".
            var results = unity.Resolve<OutboundInfoService>().AutoAllocate(string.Join(",", orderIds), wh);
            // Only results with IS_OK "N" are serialized to JSON and logged, so successful
            // allocations leave no entry here.
            LogEx.LogInfo(functionName + ":" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(results.Where(r => r.IS_OK == "N").ToList(), false));
        }
    }
}
