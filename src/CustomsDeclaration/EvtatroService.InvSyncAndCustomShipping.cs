/*
 * Rebuilds inventory summary tables from their detail rows, and runs custom pick or ship jobs for
 * selected shipping orders. SyncInvData recomputes INV_LOT, INV_SKU_LOC, INV_KEY_LOT and LPN from
 * INV_LOT_LOC_LPN_CASE rows touched within a day window. It first corrects differing quantities,
 * then inserts missing summary rows, all in one transaction. CustomShippingExec loads the matching
 * orders, details and UDF rows once, then handles each order in its own transaction. A pick
 * processor and a shipping processor are driven by the order's SO_UDF19 value, and a per-order
 * result list is returned. Two private helpers build shipping process step rows and their header
 * from an owner operation setting.
 */
using Dapper;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataBase;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Input.Report;
using SCM.WMS7.DTO.Input.Send;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class EvtatroService : BaseService, IEvtatroService
    {
        /// <summary>
        /// 同步当前有效的InvLot，InvSkuLoc，InvKeyLot，Lpn 
        /// 之前inv_lot可能存在跳过不更新的情况
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        public void SyncInvData(int days)
        {
            // A zero or negative window is raised to one day, so every statement below filters on
            // at least the last 24 hours; days is an int, so it can only add digits to the SQL
            // text.
            if (days <= 0)
            {
                days = 1;
            }
            // The statements run in list order, so all four quantity updates finish before any
            // insert; inserted rows are built from fresh sums and need no later update.
            var sqlArray = new List<string>();
            // All eight statements share this transaction, so the summary tables change together
            // or not at all.
            using (var tran = unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //数量不同则更新
                    sqlArray.Add($@"UPDATE INV_LOT AS A JOIN (SELECT LOT,SUM(INV_QTY) AS INV_QTY,SUM(ALLOCATED_QTY) AS ALLOCATED_QTY, SUM(PICKED_QTY) AS PICKED_QTY FROM INV_LOT_LOC_LPN_CASE WHERE LOT IN (SELECT LOT FROM INV_LOT_LOC_LPN_CASE WHERE UPDATED_DATE > DATE_SUB(NOW(), INTERVAL {days} DAY)) GROUP BY LOT) AS B ON A.LOT = B.LOT
                SET A.INV_QTY = B.INV_QTY,A.ALLOCATED_QTY = B.ALLOCATED_QTY,A.PICKED_QTY = B.PICKED_QTY  WHERE A.INV_QTY != B.INV_QTY OR A.ALLOCATED_QTY != B.ALLOCATED_QTY OR A.PICKED_QTY != B.PICKED_QTY");
                    // Like the lot update, a location is summed over all its detail rows when one
                    // of them was updated inside the window. A location row is rewritten only when
                    // one of the three quantities differs.
                    sqlArray.Add($@"UPDATE INV_SKU_LOC AS A JOIN (SELECT OWNER_ID, SKU_ID, LOC,SUM(INV_QTY) AS INV_QTY,SUM(ALLOCATED_QTY) AS ALLOCATED_QTY, SUM(PICKED_QTY) AS PICKED_QTY FROM INV_LOT_LOC_LPN_CASE WHERE (OWNER_ID, SKU_ID, LOC) IN (SELECT OWNER_ID, SKU_ID, LOC FROM INV_LOT_LOC_LPN_CASE WHERE UPDATED_DATE > DATE_SUB(NOW(), INTERVAL {days} DAY)) GROUP BY OWNER_ID, SKU_ID, LOC) AS B ON A.OWNER_ID = B.OWNER_ID AND A.SKU_ID = B.SKU_ID AND A.LOC = B.LOC
                SET A.INV_QTY = B.INV_QTY,A.ALLOCATED_QTY = B.ALLOCATED_QTY,A.PICKED_QTY = B.PICKED_QTY  WHERE A.INV_QTY != B.INV_QTY OR A.ALLOCATED_QTY != B.ALLOCATED_QTY OR A.PICKED_QTY != B.PICKED_QTY");
                    // Only INV_QTY is compared and written for key lots; the mismatch test sits in
                    // the inner join's ON clause, so unchanged rows are never joined and never
                    // written.
                    sqlArray.Add($@"UPDATE INV_KEY_LOT AS A JOIN (SELECT KEY_LOT,SUM(INV_QTY) AS INV_QTY FROM INV_LOT_LOC_LPN_CASE WHERE KEY_LOT IN (SELECT KEY_LOT FROM INV_LOT_LOC_LPN_CASE WHERE UPDATED_DATE > DATE_SUB(NOW(), INTERVAL {days} DAY)) GROUP BY KEY_LOT) AS B ON A.KEY_LOT = B.KEY_LOT AND A.INV_QTY != B.INV_QTY
                SET A.INV_QTY = B.INV_QTY");
                    // Detail rows whose LPN_ID is 'N/A' are left out, so they are never summed
                    // into an LPN row.
                    sqlArray.Add($@"UPDATE LPN AS A JOIN (SELECT LPN_ID,SUM(INV_QTY) AS INV_QTY FROM INV_LOT_LOC_LPN_CASE WHERE LPN_ID != 'N/A' AND LPN_ID IN (SELECT LPN_ID FROM INV_LOT_LOC_LPN_CASE WHERE UPDATED_DATE > DATE_SUB(NOW(), INTERVAL {days} DAY)) GROUP BY LPN_ID) AS B ON A.LPN_ID = B.LPN_ID AND A.INV_QTY != B.INV_QTY
                SET A.INV_QTY = B.INV_QTY");
                    // 主表新增补充
                    sqlArray.Add($@"INSERT INTO INV_LOT
            SELECT A.* FROM (SELECT MIN(WH_ID) AS WH_ID, LOT, MIN(OWNER_ID) AS OWNER_ID, MIN(SKU_ID) AS SKU_ID,
            SUM(INV_QTY) AS INV_QTY, SUM(ALLOCATED_QTY) AS ALLOCATED_QTY, SUM(PICKED_QTY) AS PICKED_QTY,
            SUM(HOLD_QTY) AS HOLD_QTY, SUM(TAKEUP_QTY) AS TAKEUP_QTY, MIN(KEY_LOT) AS KEY_LOT,'OK' AS STATUS,0 AS VOLUME,0 AS GROSS_WGT,0 AS NET_WGT,0 AS UNIT_PRICE,
            MIN(CREATED_BY) AS CREATED_BY, MIN(CREATED_DATE) AS CREATED_DATE, MIN(UPDATED_BY) AS UPDATED_BY, MIN(UPDATED_DATE) AS UPDATED_DATE, MIN(SKU_OWNER_ID) AS SKU_OWNER_ID
            FROM INV_LOT_LOC_LPN_CASE WHERE LOT IN (SELECT LOT FROM INV_LOT_LOC_LPN_CASE WHERE UPDATED_DATE > DATE_SUB(NOW(), INTERVAL {days} DAY)) GROUP BY LOT LIMIT 1000) AS A LEFT JOIN INV_LOT AS B ON A.LOT=B.LOT 
            WHERE B.LOT IS NULL");
                    // LIMIT 1000 applies to the grouped rows before the LEFT JOIN. Groups that
                    // already exist count toward the 1000, so a large window may add fewer than
                    // 1000 new rows. The rest are added by later runs while one of their detail
                    // rows stays inside the window.
                    sqlArray.Add($@"INSERT INTO INV_SKU_LOC
            SELECT A.* FROM (SELECT MIN(WH_ID) AS WH_ID, OWNER_ID, SKU_ID, LOC,
            SUM(INV_QTY) AS INV_QTY, SUM(ALLOCATED_QTY) AS ALLOCATED_QTY, SUM(PICKED_QTY) AS PICKED_QTY,
            SUM(HOLD_QTY) AS HOLD_QTY, SUM(TAKEUP_QTY) AS TAKEUP_QTY,
            MIN(CREATED_BY) AS CREATED_BY, MIN(CREATED_DATE) AS CREATED_DATE, MIN(UPDATED_BY) AS UPDATED_BY, MIN(UPDATED_DATE) AS UPDATED_DATE, MIN(SKU_OWNER_ID) AS SKU_OWNER_ID
            FROM INV_LOT_LOC_LPN_CASE WHERE (OWNER_ID, SKU_ID, LOC) IN (SELECT OWNER_ID, SKU_ID, LOC FROM INV_LOT_LOC_LPN_CASE WHERE UPDATED_DATE > DATE_SUB(NOW(), INTERVAL {days} DAY)) GROUP BY OWNER_ID,SKU_ID,LOC LIMIT 1000) AS A LEFT JOIN INV_SKU_LOC AS B ON A.OWNER_ID = B.OWNER_ID AND A.SKU_ID = B.SKU_ID AND A.LOC = B.LOC
            WHERE B.OWNER_ID IS NULL");
                    // With no column list, INSERT ... SELECT A.* needs the derived columns in the
                    // same order as the INV_KEY_LOT table, and the same holds for the INV_LOT and
                    // INV_SKU_LOC inserts above.
                    sqlArray.Add($@"INSERT INTO INV_KEY_LOT
            SELECT A.* FROM (SELECT MIN(WH_ID) AS WH_ID, KEY_LOT, MIN(OWNER_ID) AS OWNER_ID, MIN(SKU_ID) AS SKU_ID,
            SUM(INV_QTY) AS INV_QTY,
            SUM(TAKEUP_QTY) AS TAKEUP_QTY, SUM(HOLD_QTY) AS HOLD_QTY,
            MIN(CREATED_BY) AS CREATED_BY, MIN(CREATED_DATE) AS CREATED_DATE, MIN(UPDATED_BY) AS UPDATED_BY, MIN(UPDATED_DATE) AS UPDATED_DATE, MIN(SKU_OWNER_ID) AS SKU_OWNER_ID
            FROM INV_LOT_LOC_LPN_CASE WHERE KEY_LOT IN (SELECT KEY_LOT FROM INV_LOT_LOC_LPN_CASE WHERE UPDATED_DATE > DATE_SUB(NOW(), INTERVAL {days} DAY)) GROUP BY KEY_LOT LIMIT 1000) AS A LEFT JOIN INV_KEY_LOT AS B ON A.KEY_LOT = B.KEY_LOT
            WHERE B.KEY_LOT IS NULL");
                    // The LPN insert names its columns, so any other LPN column takes its default;
                    // STATUS and IS_ACTIVE are fixed values, and the audit columns take the MIN
                    // over that LPN's detail rows.
                    sqlArray.Add($@"INSERT INTO LPN(WH_ID, LPN_ID, INV_QTY, STATUS, IS_ACTIVE, CREATED_BY, CREATED_DATE, UPDATED_BY, UPDATED_DATE)
            SELECT A.* FROM (SELECT MIN(WH_ID) AS WH_ID, LPN_ID,
            SUM(INV_QTY) AS INV_QTY,'OK' AS STATUS,'Y' AS IS_ACTIVE,
            MIN(CREATED_BY) AS CREATED_BY, MIN(CREATED_DATE) AS CREATED_DATE, MIN(UPDATED_BY) AS UPDATED_BY, MIN(UPDATED_DATE) AS UPDATED_DATE
            FROM INV_LOT_LOC_LPN_CASE WHERE LPN_ID != 'N/A' AND LPN_ID IN (SELECT LPN_ID FROM INV_LOT_LOC_LPN_CASE WHERE UPDATED_DATE > DATE_SUB(NOW(), INTERVAL {days} DAY)) GROUP BY LPN_ID LIMIT 1000) AS A LEFT JOIN LPN AS B ON A.LPN_ID = B.LPN_ID
            WHERE B.LPN_ID IS NULL");
                    // A failing statement throws straight to the catch below, and the statements
                    // after it are not run.
                    sqlArray.ForEach(f =>
                    {
                        repo.ExecuteSqlCommand(f);
                    });
                    // The commit is reached only after every statement has succeeded.
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // A failed rollback is logged only at debug level so it does not hide the
                    // original error, which is logged next and rethrown, so callers see the failed
                    // sync.
                    try
                    {
                        tran.Rollback();
                    }
                    catch(Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    LogEx.LogError(ex);
                    throw;
                }
            }
        }

        #region 自定义发货调用

        /// <summary>
        /// 获取订单执行步骤
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="OpSetting"></param>
        /// <returns></returns>
        private List<shipping_process_list> GenerateShippingProcessList(string orderId, CrudRepositoryBase _repo, owner_op_setting OpSetting, int step)
        {
            // Maps step codes, as strings, to display text; it is loaded once and used to replace
            // each step's description when its code has an entry.
            Dictionary<string, string> diceExpStep = CommonMethod.GetSysCodeDictonary("ExecuteRpStep", unity);

            List<shipping_process_list> processList = new List<shipping_process_list>();
            //这儿按理来说，判断货主操作设置表应该生成带有顺序的，所以应该没有为空的情况，但为了避免研究问题，故加上。
            List<owner_op_setting_list> oPSettingList = _repo.GetByQuery<owner_op_setting_list>(d => d.OOPS_GUID == OpSetting.OOPS_GUID).OrderBy(o => o.SEQ_NO).ToList();
            // A setting with no step rows has no process to build, so a business error naming the
            // owner and order type is raised instead of returning an empty list.
            if (oPSettingList.Count == 0)
                throw new BusinessException(C.R("Processor_000053") + OpSetting.OWNER_ID + "," + C.R("ORDER_TYPE_SC") + ":" + OpSetting.ORDER_TYPE_SC + C.R("Processor_000054"));
            //对条件进行开始
            var deal = new List<int> { OrderStatus.New, OrderStatus.Allocated, OrderStatus.Picked, OrderStatus.Shipped, CommonStatus.Cancelled, CommonStatus.Closed };

            // Rows come in SEQ_NO order, and steps whose code is not in the deal list are dropped,
            // so the result can have gaps in SEQ_NO.
            foreach (owner_op_setting_list listsetting in oPSettingList)
            {


                //包含在需要的类型中
                if (deal.Contains(listsetting.EXECUTE_STEP_SC) == true)
                {
                    //实例化发货单执行步骤
                    shipping_process_list processModel = new shipping_process_list
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        ORDER_ID = orderId,
                        SEQ_NO = listsetting.SEQ_NO,
                        EXECUTE_OPSTEP_SC = listsetting.EXECUTE_STEP_SC,
                        EXECUTE_OPSTEP_DESCR = listsetting.EXECUTE_STEP_DESCR,
                        PROCESS_STATUS = ProcessStatus.New
                    };

                    //获取执行行头描述
                    if (diceExpStep.ContainsKey(listsetting.EXECUTE_STEP_SC.ToString()))
                    {
                        // The system code description wins over the description stored on the
                        // setting row.
                        processModel.EXECUTE_OPSTEP_DESCR = diceExpStep[listsetting.EXECUTE_STEP_SC.ToString()];
                    }

                    // The New step is always marked done. When step > 0, every step whose code is
                    // numerically <= step is also marked done; with step = 0, only the New step is
                    // marked done.
                    if (processModel.EXECUTE_OPSTEP_SC == OrderStatus.New || ((step > 0) && (processModel.EXECUTE_OPSTEP_SC <= step)))
                    {
                        // Begin and end get the same current time, because the step counts as
                        // already finished when the list is built.
                        processModel.EXECUTE_B_DATE = DateTime.Now;
                        processModel.EXECUTE_E_DATE = DateTime.Now;

                        //状态:处理完成
                        processModel.PROCESS_STATUS = ProcessStatus.Complete;
                    }

                    // Only steps whose code is in the deal list reach the list; the rest were
                    // skipped above.
                    processList.Add(processModel);
                }
            }

            // The list keeps SEQ_NO order and has no GUID shared with the header built below.
            return processList;
        }

        /// <summary>
        /// 生成发货单执行过程信息表的头表
        /// </summary>
        /// <param name="OpSetting"></param>
        /// <param name="processList"></param>
        /// <returns></returns>
        private shipping_process GenerateShippingProcess(string orderId, owner_op_setting OpSetting, List<shipping_process_list> processList)
        {

            // The header copies the owner setting flags. ORDER_OPERATION_FLOW is computed from the
            // step list, so GenerateShippingProcessList must run first and its result be passed
            // in.
            return new shipping_process
            {
                ORDER_ID = orderId,
                OOPS_GUID = OpSetting.OOPS_GUID,
                IS_ORDER_HANDOVER = OpSetting.IS_HANDOVER,
                IS_ORDER_LOADING = OpSetting.IS_LOADING,
                IS_ORDER_REVIEW = OpSetting.IS_REVIEW,
                IS_ORDER_STOCKUP = OpSetting.IS_STOCKUP,
                IS_ORDER_WAVE = OpSetting.IS_WAVE,
                IS_ORDER_WEIGHT = OpSetting.IS_WEIGHT,
                ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderId, OpSetting.ORDER_OPERATION_FLOW, processList, "OT"),
            };
        }
        #endregion

        /// <summary>
        /// 自定义发货
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<SyncResult> CustomShippingExec(SearchParameters search)
        {
            //必须,范围或部分发货,找出范围内有问题的单据
            var result = new List<SyncResult>();
            // Requires at least one query condition, so a call can never run over every order with
            // no filter.
            if (search == null || !search.QueryModel.Items.Any())
            {
                throw new BusinessException("自定义执行发货必须设置执行数据条件");
            }
            // Every timing log below measures from this single start time, so the logged times add
            // up over the whole call rather than per order.
            DateTime dt = DateTime.Now;
            #region 自定义发货调用

            //订单状态大于等于拣货
            var vShippings = GetVShippingDatas(search);
            // An empty match is reported as a business error, not as an empty result.
            if (!vShippings.Any())
            {
                throw new BusinessException("没有需要执行自定义发货的数据");
            }
            // The caller's search object is changed here: its conditions are replaced by one
            // SHIPPING_ORDER_ID IN filter, and that filter drives the three loads below.
            var orderIds = vShippings.Select(s => s.SHIPPING_ORDER_ID).ToList();
            search.QueryModel.Items.Clear();
            search.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, orderIds.ToArray()));
            // Orders, details and UDF rows are each loaded once for all orders and then filtered
            // in memory per order.
            var shippingOrders = GetShippingDatas(search);
            var shippingDetails = GetShippingDetailDatas(search);
            var shippingUdfs = GetShippingUdfDatas(search);

            // Both processors are resolved once and reused for every order; ResetDetailInfo clears
            // what they gathered for the previous order.
            var pickProcessor = unity.Resolve<PickProcessor>();
            var shippingProcessor = unity.Resolve<ShippingProcessor>();
            // The same options object is passed to both processors for every detail.
            var option = new ShippingOrderOptions() { IsNotReloadDetail = false };

            foreach (var item in shippingOrders)
            {
                // Each order gets its own transaction, so a failure rolls back only that order and
                // the loop goes on.
                using (var tran = unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        //获取shippingUdf
                        var udf = shippingUdfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                        // Orders with no SO_UDF19 are skipped: continue leaves the using block
                        // without a commit, adds no result entry and skips the per-order log at
                        // the loop end.
                        if (string.IsNullOrEmpty(udf.SO_UDF19))
                            continue;
                        LogEx.LogInfo($"CustomShippingExec,单据{item.SHIPPING_ORDER_ID}耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                        //拣选数据和发货数据收集
                        decimal pickQty = 0;
                        decimal shipQty = 0;

                        // Without these resets, pick and ship data from the previous order would
                        // carry into this one.
                        pickProcessor.ResetDetailInfo();
                        shippingProcessor.ResetDetailInfo();

                        var pickDetails = new List<shipping_pick_detail>();
                        var shippingHistoires = new List<shipping_detail_history>();

                        #region 处理详情
                        // Every detail of the order goes through the processors one at a time, and
                        // the quantities are added up across them.
                        foreach (var detail in shippingDetails.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID))
                        {
                            //执行拣货
                            if (udf.SO_UDF19 == "PICK" || udf.SO_UDF19 == "SHIPPING")
                            {
                                // Picking runs for both PICK and SHIPPING, so SHIPPING means pick
                                // and then ship each detail in the same pass.
                                pickProcessor.SetProcessData(detail, null, true, true, true, false, false, false);
                                pickProcessor.SetOptions(option);
                                pickProcessor.Exceute();
                                pickDetails.AddRange(pickProcessor.PickDetails);
                                // PICKED_QTY is nullable; Sum skips nulls and GetValueOrDefault
                                // turns a null total into 0.
                                var sumQty = pickProcessor.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                                pickQty += sumQty;
                                LogEx.LogInfo($"CustomShippingExec,单条拣货耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                            }

                            // Only SHIPPING ships; with PICK, shipQty stays 0, and the status step
                            // below then goes through the pick processor.
                            if (udf.SO_UDF19 == "SHIPPING")
                            {
                                // The shipping processor is set to ignore status before this
                                // detail runs.
                                shippingProcessor.IgnoreStatus();
                                shippingProcessor.SetOptions(option);
                                shippingProcessor.SetProcessData(detail, null, true, true, true, false, false, false);
                                shippingProcessor.SetPara(null, false, true, true);
                                //是否有Pick数据
                                if (pickProcessor.PickDetails != null)
                                {
                                    // When the pick for this detail produced pick details, they
                                    // are handed to the shipment, so it works from the stock just
                                    // picked.
                                    shippingProcessor.Exceute(pickProcessor.PickDetails);
                                }
                                else
                                {
                                    // With no pick details, the shipment runs without them.
                                    shippingProcessor.Exceute();
                                }
                                // Shipped quantity is totalled the same way as the pick quantity,
                                // with null treated as 0.
                                var sumQty = shippingProcessor.Histoies.Sum(s => s.SHIPPED_QTY).GetValueOrDefault();
                                shipQty = shipQty + sumQty;
                                shippingHistoires.AddRange(shippingProcessor.Histoies);
                                // The shipping processor saves the whole order after every detail,
                                // not once per order.
                                shippingProcessor.SaveWholeOrder(false);
                                LogEx.LogInfo($"CustomShippingExec,单条发货耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                            }
                        }
                        #endregion

                        #region 数据保存
                        // Order totals, the processor's raw SQL and the commit happen only when
                        // something was picked. The queued operations are added after that commit
                        // and are saved by a later commit or by the SaveChanges further down.
                        if (pickQty > 0)
                        {
                            pickProcessor.UpdateOrderInfo(pickQty);
                            if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                            {
                                unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);
                            }
                            //更新订单数量
                            unitofWork.Commit();
                            if (pickProcessor.ShppingOperations != null && pickProcessor.ShppingOperations.Any())
                            {
                                unitofWork.DataContext.shipping_operation.AddRange(pickProcessor.ShppingOperations);
                            }
                        }
                        // This is the same save sequence for shipping, run only when the total
                        // shipped is positive.
                        if (shipQty > 0)
                        {
                            shippingProcessor.UpdateOrderInfo(shipQty);
                            if (!string.IsNullOrEmpty(shippingProcessor.ExecSqlStr))
                            {
                                unitofWork.DataContext.Database.ExecuteSqlRaw(shippingProcessor.ExecSqlStr);
                            }
                            //更新订单数量
                            unitofWork.Commit();
                            if (shippingProcessor.ShppingOperations != null && shippingProcessor.ShppingOperations.Any())
                            {
                                unitofWork.DataContext.shipping_operation.AddRange(shippingProcessor.ShppingOperations);
                            }
                        }
                        #endregion

                        #region 订单状态更新
                        //更新订单状态
                        if (shipQty == 0)
                        {
                            // With nothing shipped, the pick processor sets the order status and
                            // notifies OMS; otherwise the shipping processor does. The message
                            // goes out after the unit of work commit, while the database
                            // transaction is still open.
                            pickProcessor.UpdateOrderStatus();
                            unitofWork.Commit();
                            pickProcessor.SendMessageToOMS();
                        }
                        else if (shipQty > 0)
                        {
                            shippingProcessor.UpdateOrderStatus();
                            unitofWork.Commit();
                            shippingProcessor.SendMessageToOMS();
                        }
                        #endregion

                        //执行成功,更新自定义信息
                        udf.SO_UDF20 = "Y";
                        // Clearing SO_UDF19 means a later run skips this order at the empty check
                        // above; SO_UDF20 = "Y" marks that the custom job succeeded.
                        udf.SO_UDF19 = null;//清空
                        repo.Update(udf);
                        // SaveChanges writes the UDF change and any queued shipping operations;
                        // then the unit of work and the database transaction are committed, in
                        // that order.
                        unitofWork.DataContext.SaveChanges();
                        unitofWork.Commit();
                        tran.Commit();
                        LogEx.LogInfo($"CustomShippingExec,单据{item.SHIPPING_ORDER_ID}结束耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
                        //返回至平台
                        result.Add(new SyncResult { IS_OK = "Y", DATA_ID = item.SHIPPING_ORDER_ID });
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // The unit of work is reset before rollback, so tracked changes from
                            // the failed order are not saved with a later order.
                            unitofWork.Reset();
                            tran.Rollback();
                        }
                        catch(Exception ex2)
                        {
                            LogEx.LogDebug(ex2.Message);
                        }
                        LogEx.LogError(ex);
                        // The failure is recorded with its message instead of being rethrown, so
                        // the remaining orders still run.
                        result.Add(new SyncResult { IS_OK = "N", DATA_ID = item.SHIPPING_ORDER_ID, ERROR_MSG = ex.Message });
                    }
                }
                // Runs after each handled order, whether it succeeded or failed; skipped orders
                // never reach this line.
                LogEx.LogInfo($"CustomShippingExec,发货耗时:{(DateTime.Now - dt).TotalMilliseconds}ms");
            }

            #endregion
            // There is one entry per handled order, each with IS_OK "Y" or "N"; orders skipped for
            // an empty SO_UDF19 are absent.
            return result;
        }
    }
}
