/*
 * Confirms or cancels finished work on value-added-service orders, turning a list of per-line
 * requests into repository updates and one summary log entry. Each public method takes the
 * warehouse from the first request and captures the login user and session once. It runs a
 * per-line handler over the requests in parallel, reloads every order detail returned through
 * DATA, logs the counts of IS_OK "Y" and "N" results, then loads the order and saves it.
 * FinishConfirm and CancelFinish also pass returned vas_finish_detail records to an allocation
 * step. The private helpers merge records by a grouping key, summing quantities, before calling
 * _allocationMgr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using AutoMapper;
using Quantum;
using Quantum.FrameWorkCore.Exception;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Dashboard;
using SCM.WMS7.DTO.Displayer;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SP;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Setting;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Service.VAP;
using SCM.WMS7.Service.VAS;
using Quantum.Log;
using static Dapper.SqlMapper;
using System.Data;
using Quantum.SPC;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using Microsoft.AspNetCore.Http;
using FluentFTP;
using SCM.WMS7.Service.Tools;



namespace SCM.WMS7.Service
{
    /// <summary>
    /// va单服务层
    /// </summary>
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        #region 完工确认
        /// <summary>
        /// 完工确认2（增量实体，不返回内容）
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="finishConfirmList"></param>
        /// <returns></returns>
        public void FinishConfirm2(string vasOrderId, List<FinishConfirmRestDTO> finishConfirmList)
        {
            //获取帆库
            var _wh = finishConfirmList.Select(B => B.WH_ID).FirstOrDefault();
            //当前操作用户的id
            var userId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            //当前操作的sessionId
            var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            List<string> listGuids = new List<string>();
            // PLINQ runs the handler for each request on worker threads and flattens every
            // returned result sequence into one list. Without AsOrdered, the results need not
            // follow the request order, so later steps only filter and count them. User and
            // session were read once on the calling thread and are passed in, so the lambda does
            // not read the session itself.
            var resList = finishConfirmList.AsParallel().SelectMany((finishConfirm, index) =>
            {
                // Every call receives the same _wh, which is the first request's WH_ID, not the
                // request's own value; with an empty list it is null and the handler is never
                // called.
                return AddFinishConfirm2(finishConfirm, userId, sessionId, _wh);
            }).ToList();
            //记录vap完工结果
            resList?.Select(p => p.DATA as Model.Models.vas_order_detail)
              .Where(f => f != null)
              .ForEach(f =>
              {
                  // Refreshes each returned order detail from the repository, so the tracked copy
                  // holds what the handler stored before the order is fetched and saved.
                  _repo.Reload(f);
              });

            //记录汇总日志
            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = vasOrderId,
                OperationModule = OperationModule.VAS,
                Status = CommonMethod.ConvertOperationStatus(resList.Where(w => w.IS_OK == "Y").Count(), resList.Where(w => w.IS_OK == "N").Count()),
                OperationLog = $"#VAS_000381#:{resList.Where(w => w.IS_OK == "Y").Count()},#VAS_000276#{resList.Where(w => w.IS_OK == "N").Count()}"
            });
            // By this point the summary log has been written. With three "Y" results and one "N",
            // the text reads #VAS_000381#:3,#VAS_000276#1 and the status comes from
            // ConvertOperationStatus(3, 1). The order is fetched only after all line handlers have
            // finished.
            vas_order order = _repo.Get<vas_order>(vasOrderId);

            // No order field is changed in this method; the order is only marked for update.
            _repo.UpdateAsync(order);
            // Commits the order together with whatever else the repository is tracking at this
            // point.
            _repo.SaveChanges();
        }

        /// <summary>
        /// 完工确认2（增量实体，不返回内容）
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="finishConfirmList"></param>
        /// <returns></returns>
        public void FinishConfirmNew(string vasOrderId, List<FinishConfirmRestDTO> finishConfirmList)
        {
            //获取帆库
            var _wh = finishConfirmList.Select(B => B.WH_ID).FirstOrDefault();
            //当前操作用户的id
            var userId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            //当前操作的sessionId
            var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            List<string> listGuids = new List<string>();
            // Identical to FinishConfirm2 except for the per-line handler, AddFinishConfirm; the
            // same user, session and first-request warehouse go to every call.
            var resList = finishConfirmList.AsParallel().SelectMany((finishConfirm, index) =>
            {
                return AddFinishConfirm(finishConfirm, userId, sessionId, _wh);
            }).ToList();
            //记录vap完工结果
            resList?.Select(p => p.DATA as Model.Models.vas_order_detail)
              .Where(f => f != null)
              .ForEach(f =>
              {
                  // Same refresh of returned order details as in FinishConfirm2, done before the
                  // log and the order update.
                  _repo.Reload(f);
              });

            //记录汇总日志
            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = vasOrderId,
                OperationModule = OperationModule.VAS,
                Status = CommonMethod.ConvertOperationStatus(resList.Where(w => w.IS_OK == "Y").Count(), resList.Where(w => w.IS_OK == "N").Count()),
                OperationLog = $"#VAS_000381#:{resList.Where(w => w.IS_OK == "Y").Count()},#VAS_000276#{resList.Where(w => w.IS_OK == "N").Count()}"
            });
            // Log text and counting match FinishConfirm2, with the success token #VAS_000381#.
            vas_order order = _repo.Get<vas_order>(vasOrderId);

            _repo.UpdateAsync(order);
            // Commits the order and any other changes the repository is tracking.
            _repo.SaveChanges();
        }

        /// <summary>
        /// 完工确认
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="finishConfirmList"></param>
        /// <returns></returns>
        public void FinishConfirm(string vasOrderId, List<FinishConfirmRestDTO> finishConfirmList)
        {
            //获取帆库
            var _wh = finishConfirmList.Select(B=>B.WH_ID).FirstOrDefault();
            //当前操作用户的id
            var userId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            //当前操作的sessionId
            var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            List<string> listGuids = new List<string>();
            // Each request goes to SaveFinishConfirm. Unlike the two variants above, its results
            // feed an allocation step before the detail reload.
            var resList = finishConfirmList.AsParallel().SelectMany((finishConfirm, index) =>
            {
                return SaveFinishConfirm(finishConfirm, userId, sessionId, _wh);
            }).ToList();
            //待出库明细队列
            List<vas_finish_detail> finishDetailList = new List<vas_finish_detail>();
            // Only results whose DATA is a vas_finish_detail add an entry. The allocation below
            // reads fields from every entry.
            resList?.ForEach(p =>
            {
                // Because the parallel query is unordered, the finish details can arrive in an
                // order different from the requests. The allocation helpers pick keys and line IDs
                // from the first entry, so which order comes first can vary.
                if (p.DATA is vas_finish_detail finishDetail) finishDetailList.Add(finishDetail);
            });
            // Allocation is skipped when no result carried a finish detail. It always runs before
            // the reload, the log and the order update.
            if (finishDetailList.Count > 0)
                AutoAllocatePickToShipp(finishDetailList);

            //记录vap完工结果
            resList?.Select(p => p.DATA as Model.Models.vas_order_detail)
              .Where(f => f != null)
              .ForEach(f =>
              {
                  // Reload happens after allocation, so the refreshed details reflect both the
                  // handlers and any allocation changes already stored.
                  _repo.Reload(f);
              });

            //记录汇总日志
            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = vasOrderId,
                OperationModule = OperationModule.VAS,
                Status = CommonMethod.ConvertOperationStatus(resList.Where(w => w.IS_OK == "Y").Count(), resList.Where(w => w.IS_OK == "N").Count()),
                OperationLog = $"#VAS_000304#:{resList.Where(w => w.IS_OK == "Y").Count()},#VAS_000276#{resList.Where(w => w.IS_OK == "N").Count()}"
            });
            // The summary log above uses #VAS_000304# as its success token, unlike the other
            // confirm variants.
            vas_order order = _repo.Get<vas_order>(vasOrderId);

            // Details are read after the reload, so the sums below use the quantities the handlers
            // stored.
            List<vas_order_detail> details = GetVasOrderDetails(vasOrderId);

            // The status update runs on every call, before the completion check, whatever the
            // per-line results were.
            UpdateOrderStatus(VasStatus.Vas);
            //判断是否是组装   vas_qty  total_vaseed_qty 数量相等代表加工完成
            if (details.Sum(p => p.VASED_QTY) == details.Sum(p => p.VAS_QTY))
            {
                // The plan step runs only when the summed VASED_QTY equals the summed VAS_QTY
                // across all details. Lines with VASED 4 and 6 against VAS 4 and 6 give 10 == 10,
                // so it runs; VASED 4 and 5 give 9, so it does not. With no details both sums are
                // zero and it runs.
                try
                {
                    // Any exception from ProcessManufacturePlan is caught and dropped, so the
                    // order below is still updated and saved.
                    ProcessManufacturePlan();
                }
                catch (Exception ex)
                {

                }
            }
            // Saved last, after allocation, logging, the status call and the plan step.
            _repo.UpdateAsync(order);
            _repo.SaveChanges();
        }
        #endregion
        #region 取消完工
        /// <summary>
        /// 取消完工2（增量传修正值）
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="finishConfirmList"></param>
        /// <returns></returns>
        public void CancelFinish2(string vasOrderId, List<FinishConfirmRestDTO> finishConfirmList)
        {
            //获取帆库
            var _wh = finishConfirmList.Select(B => B.WH_ID).FirstOrDefault();
            //当前操作用户的id
            var userId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            //当前操作的sessionId
            var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            List<string> listGuids = new List<string>();
            // Each request goes to SaveCancelFinishConfirm, the same handler CancelFinish uses,
            // but no allocation rollback follows here.
            var resList = finishConfirmList.AsParallel().SelectMany((finishConfirm, index) =>
            {
                return SaveCancelFinishConfirm(finishConfirm, userId, sessionId, _wh);
            }).ToList();
            //记录vap完工取消结果
            resList?.Select(p => p.DATA as vas_order_detail)
              .Where(f => f != null)
              .ForEach(f =>
              {
                  // Refreshes the cancelled order details so the total below is rebuilt from their
                  // stored quantities.
                  _repo.Reload(f);
              });

            //记录汇总日志
            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = vasOrderId,
                OperationModule = OperationModule.VAS,
                Status = CommonMethod.ConvertOperationStatus(resList.Where(w => w.IS_OK == "Y").Count(), resList.Where(w => w.IS_OK == "N").Count()),
                OperationLog = $"#VAS_000306#:{resList.Where(w => w.IS_OK == "Y").Count()},#VAS_000276#{resList.Where(w => w.IS_OK == "N").Count()}"
            });
            // The summary log above uses #VAS_000306# as its success token, shared by all three
            // cancel variants.
            vas_order order = _repo.Get<vas_order>(vasOrderId);

            // Read after the reload; these details are the only input to the recomputed total.
            List<vas_order_detail> details = GetVasOrderDetails(vasOrderId);

            //取消订单下加工的状态
            order.VAS_DATE = null;
            // The total is rebuilt from the details rather than decremented. Details with
            // VASED_QTY 10 and 2 give 12, whatever the order held before.
            order.TOTAL_VASED_QTY = CommonMethod.GetDecValue(details.Sum(p => p.VASED_QTY));
            // Same status call as on confirmation, but with false as the second argument. It runs
            // before the order is saved.
            UpdateOrderStatus(VasStatus.Vas, false);
            _repo.UpdateAsync(order);
            _repo.SaveChanges();
        }
        /// <summary>
        /// 取消完工2（增量传修正值）
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="finishConfirmList"></param>
        /// <returns></returns>
        public void CancelFinishNew(string vasOrderId, List<FinishConfirmRestDTO> finishConfirmList)
        {
            //获取帆库
            var _wh = finishConfirmList.Select(B => B.WH_ID).FirstOrDefault();
            //当前操作用户的id
            var userId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            //当前操作的sessionId
            var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            List<string> listGuids = new List<string>();
            // Differs from CancelFinish2 only in the per-line handler,
            // AddFinishCancelFinishConfirm.
            var resList = finishConfirmList.AsParallel().SelectMany((finishConfirm, index) =>
            {
                return AddFinishCancelFinishConfirm(finishConfirm, userId, sessionId, _wh);
            }).ToList();
            //记录vap完工取消结果
            resList?.Select(p => p.DATA as vas_order_detail)
              .Where(f => f != null)
              .ForEach(f =>
              {
                  // Refresh of cancelled details, needed before the total below is summed.
                  _repo.Reload(f);
              });

            //记录汇总日志
            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = vasOrderId,
                OperationModule = OperationModule.VAS,
                Status = CommonMethod.ConvertOperationStatus(resList.Where(w => w.IS_OK == "Y").Count(), resList.Where(w => w.IS_OK == "N").Count()),
                OperationLog = $"#VAS_000306#:{resList.Where(w => w.IS_OK == "Y").Count()},#VAS_000276#{resList.Where(w => w.IS_OK == "N").Count()}"
            });
            // Loaded after logging; VAS_DATE and TOTAL_VASED_QTY are then reset on this instance.
            vas_order order = _repo.Get<vas_order>(vasOrderId);

            List<vas_order_detail> details = GetVasOrderDetails(vasOrderId);

            //取消订单下加工的状态
            order.VAS_DATE = null;
            // Sum over all details of the order, not only those returned by the handlers in this
            // call.
            order.TOTAL_VASED_QTY = CommonMethod.GetDecValue(details.Sum(p => p.VASED_QTY));
            UpdateOrderStatus(VasStatus.Vas, false);
            _repo.UpdateAsync(order);
            _repo.SaveChanges();
        }
        /// <summary>
        /// 取消完工
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="finishConfirmList"></param>
        /// <returns></returns>
        public void CancelFinish(string vasOrderId, List<FinishConfirmRestDTO> finishConfirmList)
        {
            //获取帆库
            var _wh = finishConfirmList.Select(B => B.WH_ID).FirstOrDefault();
            //当前操作用户的id
            var userId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            //当前操作的sessionId
            var sessionId = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            List<string> listGuids = new List<string>();
            var resList = finishConfirmList.AsParallel().SelectMany((finishConfirm, index) =>
            {
                // Same handler as CancelFinish2. The difference here is the allocation rollback
                // that follows.
                return SaveCancelFinishConfirm(finishConfirm, userId, sessionId, _wh);
            }).ToList();
            //待出库明细队列
            List<vas_finish_detail> finishDetailList = new List<vas_finish_detail>();
            // As on confirmation, only results whose DATA is a vas_finish_detail add an entry.
            resList?.ForEach(p =>
            {
                if (p.DATA is vas_finish_detail finishDetail) finishDetailList.Add(finishDetail);
            });
            // The rollback runs only when some result carried a finish detail, and before the
            // reload, the log and the order update.
            if (finishDetailList.Count > 0)
                CancelAutoAllocatePickToShipp(finishDetailList);

            //记录vap完工取消结果
            resList?.Select(p => p.DATA as vas_order_detail)
              .Where(f => f != null)
              .ForEach(f =>
              {
                  // The refresh follows the rollback, so the details reflect it before the total
                  // is recomputed.
                  _repo.Reload(f);
              });

            //记录汇总日志
            _operationLogProcessor.UdfLog(new UdfOperationInfo
            {
                BussnessId = vasOrderId,
                OperationModule = OperationModule.VAS,
                Status = CommonMethod.ConvertOperationStatus(resList.Where(w => w.IS_OK == "Y").Count(), resList.Where(w => w.IS_OK == "N").Count()),
                OperationLog = $"#VAS_000306#:{resList.Where(w => w.IS_OK == "Y").Count()},#VAS_000276#{resList.Where(w => w.IS_OK == "N").Count()}"
            });
            vas_order order = _repo.Get<vas_order>(vasOrderId);

            List<vas_order_detail> details = GetVasOrderDetails(vasOrderId);

            //取消订单下加工的状态
            order.VAS_DATE = null;
            // Recomputed after the rollback and reload; VASED_QTY values of 3 and 5 set the total
            // to 8.
            order.TOTAL_VASED_QTY = CommonMethod.GetDecValue(details.Sum(p => p.VASED_QTY));
            UpdateOrderStatus(VasStatus.Vas, false);
            _repo.UpdateAsync(order);
            // Commits the order together with the rollback and detail changes the repository is
            // tracking.
            _repo.SaveChanges();
        }
        #endregion
        #region 自动建单之vas完工出库单内容对齐 
        #endregion
        #region 自动建单之vas批量完工出库单回退内容对齐 
        /// <summary>
        /// VAS完工自动出库待出队列内容return
        /// </summary>
        /// <param name="finishDetailList"></param>
        private void CancelAutoAllocatePickToShipp(List<vas_finish_detail> finishDetailList)
        {
            //自动分配出库单
            var vasOrderIdList = finishDetailList.ToList().GroupBy(p => new { p.VAS_ORDER_ID }).Select(p => p.First().VAS_ORDER_ID).ToList();
            // Overwrites the distinct order IDs computed on the line above. Both forms yield each
            // VAS_ORDER_ID once.
            vasOrderIdList = finishDetailList.ToList().Select(p => p.VAS_ORDER_ID).Distinct().ToList();//需求来源
            // Order lines of every order in the batch. This result is searched for the order type
            // and also passed to the allocator.
            var orderLine = _repo.Query<VasOrderDetail>(p => vasOrderIdList.Contains(p.VAS_ORDER_ID));
            var lineIdList = finishDetailList.Where(p => p.VAS_ORDER_ID == finishDetailList.First().VAS_ORDER_ID).ToList().Select(p => p.LINE_ID).Distinct().ToList();
            //根据唯一坐标合计汇总数量
            var groupFinishList = finishDetailList
                    .GroupBy(m => new { m.VAS_ORDER_ID, m.WH_ID, m.OWNER_ID, m.LOT_ID, m.SKU_ID, m.BATCH_ID, m.LOT_ATT01, m.LOT_ATT02, m.LOT_ATT03,m.INV_CUST_SKU_ATT1, m.INV_CUST_SKU_ATT2
            , m.INV_CUST_SKU_ATT3, m.INV_CUST_SKU_ATT4, m.INV_CUST_SKU_ATT5, m.INV_CUST_SKU_ATT6, m.INV_CUST_SKU_ATT7, m.INV_CUST_SKU_ATT8, m.INV_CUST_SKU_ATT9, m.INV_CUST_SKU_ATT10})
                   .Select(g => new vas_finish_detail()
                   {
                       INV_CUST_SKU_ATT1 = g.First().INV_CUST_SKU_ATT1,
                       INV_CUST_SKU_ATT2 = g.First().INV_CUST_SKU_ATT2,
                       INV_CUST_SKU_ATT3 = g.First().INV_CUST_SKU_ATT3,
                       INV_CUST_SKU_ATT4 = g.First().INV_CUST_SKU_ATT4,
                       INV_CUST_SKU_ATT5 = g.First().INV_CUST_SKU_ATT5,
                       INV_CUST_SKU_ATT6 = g.First().INV_CUST_SKU_ATT6,
                       INV_CUST_SKU_ATT7 = g.First().INV_CUST_SKU_ATT7,
                       INV_CUST_SKU_ATT8 = g.First().INV_CUST_SKU_ATT8,
                       INV_CUST_SKU_ATT9 = g.First().INV_CUST_SKU_ATT9,
                       INV_CUST_SKU_ATT10 = g.First().INV_CUST_SKU_ATT10,
                       VAS_ORDER_ID = g.First().VAS_ORDER_ID,
                       LINE_ID = g.First().LINE_ID,
                       WH_ID = g.First().WH_ID,
                       VAS_ORDER_TYPE = g.First().VAS_ORDER_TYPE,
                       OWNER_ID = g.First().OWNER_ID,
                       HOST_COMPANY_CODE = g.First().HOST_COMPANY_CODE,
                       CUST_CODE_ID = g.First().CUST_CODE_ID,
                       SKU_ID = g.First().SKU_ID,
                       PACK_ID = g.First().PACK_ID,
                       LOC_ID = g.First().LOC_ID,
                       LPN_ID = g.First().LPN_ID,
                       LOT_ID = g.First().LOT_ID,
                       BATCH_ID = g.First().BATCH_ID,
                       ALLOCATED_QTY = g.First().ALLOCATED_QTY,
                       PICKED_QTY = g.First().PICKED_QTY,
                       INV_QTY = g.First().INV_QTY,
                       LOT_ATT01 = g.First().LOT_ATT01,
                       LOT_ATT02 = g.First().LOT_ATT02,
                       LOT_ATT03 = g.First().LOT_ATT03,
                       LOT_ATT04 = g.First().LOT_ATT04,
                       LOT_ATT05 = g.First().LOT_ATT05,
                       LOT_ATT06 = g.First().LOT_ATT06,
                       LOT_ATT07 = g.First().LOT_ATT07,
                       LOT_ATT08 = g.First().LOT_ATT08,
                       LOT_ATT09 = g.First().LOT_ATT09,
                       LOT_ATT10 = g.First().LOT_ATT10,
                       LOT_ATT11 = g.First().LOT_ATT11,
                       LOT_ATT12 = g.First().LOT_ATT12,
                       TS = g.First().TS,
                       UDF01 = g.First().UDF01,
                       UDF02 = g.First().UDF02,
                       UDF03 = g.First().UDF03,
                       UDF04 = g.First().UDF04,
                       UDF05 = g.First().UDF05,
                       EDIT_PERSON = g.First().EDIT_PERSON,
                       EDIT_TIME = g.First().EDIT_TIME,
                       QTY = g.Sum(k => k.QTY),

                   });

            //源单据类型、源单据ID、源单据行ID、仓库、货主、SKU、批属性、非匹配属性
            var result = _allocationMgr.AutoAllocatePickToShipp(orderLine.Where(p => p.VAS_ORDER_ID == finishDetailList.First().VAS_ORDER_ID && p.WH_ID == finishDetailList.First().WH_ID && p.OWNER_ID == finishDetailList.First().OWNER_ID).First().ORDER_TYPE,
                vasOrderIdList, lineIdList, groupFinishList.ToList(), orderLine, 2);
        }
        #endregion

        #region 自动建单之vas完工出库单内容对齐BACK
        /// <summary>
        /// VAS完工自动出库待出队列内容合计
        /// </summary>
        /// <param name="finishDetailList">待出库明细队列</param>
        private void AutoAllocatePickToShippBACK(List<vas_finish_detail> finishDetailList)
        {
            //自动分配出库单
            var vasOrderIdList = finishDetailList.ToList().Select(p => p.VAS_ORDER_ID).Distinct().ToList();//需求来源
            // Groups by location and ALLOC_ATT01-05 instead of lot, batch and customer attributes,
            // and copies ALLOC_ATT01-12 into each merged record. QTY is summed per group as in the
            // cancel helper, and mode 1 is passed.
            var orderLine = _repo.Query<VasOrderDetail>(p => vasOrderIdList.Contains(p.VAS_ORDER_ID));
            // Line IDs cover only the first detail's order. The order-type lookup throws through
            // First when no order line matches the first detail's order, warehouse and owner.
            var lineIdList = finishDetailList.Where(p => p.VAS_ORDER_ID == finishDetailList.First().VAS_ORDER_ID).ToList().Select(p => p.LINE_ID).Distinct().ToList();
            //根据唯一坐标合计汇总数量
            var groupFinishList = finishDetailList
                .GroupBy(m => new { m.VAS_ORDER_ID, m.WH_ID, m.OWNER_ID, m.LOC_ID, m.SKU_ID, m.ALLOC_ATT01, m.ALLOC_ATT02, m.ALLOC_ATT03, m.ALLOC_ATT04, m.ALLOC_ATT05 })
               .Select(g => new vas_finish_detail()
               {
                   VAS_ORDER_ID = g.First().VAS_ORDER_ID,
                   LINE_ID = g.First().LINE_ID,
                   WH_ID = g.First().WH_ID,
                   VAS_ORDER_TYPE = g.First().VAS_ORDER_TYPE,
                   OWNER_ID = g.First().OWNER_ID,
                   HOST_COMPANY_CODE = g.First().HOST_COMPANY_CODE,
                   CUST_CODE_ID = g.First().CUST_CODE_ID,
                   SKU_ID = g.First().SKU_ID,
                   PACK_ID = g.First().PACK_ID,
                   LOC_ID = g.First().LOC_ID,
                   LPN_ID = g.First().LPN_ID,
                   LOT_ID = g.First().LOT_ID,
                   BATCH_ID = g.First().BATCH_ID,
                   ALLOCATED_QTY = g.First().ALLOCATED_QTY,
                   PICKED_QTY = g.First().PICKED_QTY,
                   INV_QTY = g.First().INV_QTY,
                   ALLOC_ATT01 = g.First().ALLOC_ATT01,
                   ALLOC_ATT02 = g.First().ALLOC_ATT02,
                   ALLOC_ATT03 = g.First().ALLOC_ATT03,
                   ALLOC_ATT04 = g.First().ALLOC_ATT04,
                   ALLOC_ATT05 = g.First().ALLOC_ATT05,
                   ALLOC_ATT06 = g.First().ALLOC_ATT06,
                   ALLOC_ATT07 = g.First().ALLOC_ATT07,
                   ALLOC_ATT08 = g.First().ALLOC_ATT08,
                   ALLOC_ATT09 = g.First().ALLOC_ATT09,
                   ALLOC_ATT10 = g.First().ALLOC_ATT10,
                   ALLOC_ATT11 = g.First().ALLOC_ATT11,
                   ALLOC_ATT12 = g.First().ALLOC_ATT12,
                   LOT_ATT01 = g.First().LOT_ATT01,
                   LOT_ATT02 = g.First().LOT_ATT02,
                   LOT_ATT03 = g.First().LOT_ATT03,
                   LOT_ATT04 = g.First().LOT_ATT04,
                   LOT_ATT05 = g.First().LOT_ATT05,
                   LOT_ATT06 = g.First().LOT_ATT06,
                   LOT_ATT07 = g.First().LOT_ATT07,
                   LOT_ATT08 = g.First().LOT_ATT08,
                   LOT_ATT09 = g.First().LOT_ATT09,
                   LOT_ATT10 = g.First().LOT_ATT10,
                   LOT_ATT11 = g.First().LOT_ATT11,
                   LOT_ATT12 = g.First().LOT_ATT12,
                   TS = g.First().TS,
                   UDF01 = g.First().UDF01,
                   UDF02 = g.First().UDF02,
                   UDF03 = g.First().UDF03,
                   UDF04 = g.First().UDF04,
                   UDF05 = g.First().UDF05,
                   EDIT_PERSON = g.First().EDIT_PERSON,
                   EDIT_TIME = g.First().EDIT_TIME,
                   QTY = g.Sum(k => k.QTY),
               });

            //源单据类型、源单据ID、源单据行ID、仓库、货主、SKU、批属性、非匹配属性
            var result = _allocationMgr.AutoAllocatePickToShipp(orderLine.Where(p => p.VAS_ORDER_ID == finishDetailList.First().VAS_ORDER_ID && p.WH_ID == finishDetailList.First().WH_ID && p.OWNER_ID == finishDetailList.First().OWNER_ID).First().ORDER_TYPE,
                vasOrderIdList, lineIdList, groupFinishList.ToList(), orderLine, 1);
        }
        #endregion
        #region 轻加工单增加出库所需内容 已提炼
        /// <summary>
        /// VAS完工自动出库待出队列内容合计
        /// </summary>
        /// <param name="vasDetailList">待出库明细队列</param>
        private void AutoAllocateVasOrderToShipp(List<vas_order_detail> vasDetailList)
        {
            // Branches on the first detail's VAS_ORDER_TYPE only, so a mixed list follows the
            // first detail's type. An empty list throws InvalidOperationException from First.
            if (vasDetailList.First().VAS_ORDER_TYPE == "11")
            {
                // The whole list is forwarded unchanged, with no grouping or summing.
                AutoAllocatePpToShipp(vasDetailList);
            }
            else
            {
                //自动分配出库单
                var vasOrderIdList = vasDetailList.ToList().Select(p => p.VAS_ORDER_ID).Distinct().ToList();//需求来源
                // Line IDs again come only from the first detail's order. The grouping key is
                // order, warehouse, owner, location, SKU, batch and LOT_ATT01-03. VAS_QTY,
                // VAS_ALLOCATED_QTY, VAS_PICKED_QTY and VASED_QTY are summed, so two lines on one
                // key with VAS_QTY 5 and 7 give 12. ORDER_TYPE is read from the details
                // themselves, and the first detail matches its own order, warehouse and owner. No
                // order-line query is passed, and mode is 1.
                var lineIdList = vasDetailList.Where(p => p.VAS_ORDER_ID == vasDetailList.First().VAS_ORDER_ID).ToList().Select(p => p.LINE_ID).Distinct().ToList();
                //根据唯一坐标合计汇总数量
                var groupVasOrderIdList = vasDetailList
                    .GroupBy(m => new { m.VAS_ORDER_ID, m.WH_ID, m.OWNER_ID, m.LOC_ID, m.SKU_ID, m.BATCH_ID, m.LOT_ATT01, m.LOT_ATT02, m.LOT_ATT03 })
                   .Select(g => new vas_order_detail()
                   {
                       VAS_ORDER_ID = g.First().VAS_ORDER_ID,
                       LINE_ID = g.First().LINE_ID,
                       WH_ID = g.First().WH_ID,
                       VAS_ORDER_TYPE = g.First().VAS_ORDER_TYPE,
                       OWNER_ID = g.First().OWNER_ID,
                       HOST_COMPANY_CODE = g.First().HOST_COMPANY_CODE,
                       CUST_CODE_ID = g.First().CUST_CODE_ID,
                       SKU_ID = g.First().SKU_ID,
                       PACK_ID = g.First().PACK_ID,
                       LOC_ID = g.First().LOC_ID,
                       LPN_ID = g.First().LPN_ID,
                       LOT_ID = g.First().LOT_ID,
                       BATCH_ID = g.First().BATCH_ID,

                       INV_QTY = g.First().INV_QTY,
                       LOT_ATT01 = g.First().LOT_ATT01,
                       LOT_ATT02 = g.First().LOT_ATT02,
                       LOT_ATT03 = g.First().LOT_ATT03,
                       LOT_ATT04 = g.First().LOT_ATT04,
                       LOT_ATT05 = g.First().LOT_ATT05,
                       LOT_ATT06 = g.First().LOT_ATT06,
                       LOT_ATT07 = g.First().LOT_ATT07,
                       LOT_ATT08 = g.First().LOT_ATT08,
                       LOT_ATT09 = g.First().LOT_ATT09,
                       LOT_ATT10 = g.First().LOT_ATT10,
                       LOT_ATT11 = g.First().LOT_ATT11,
                       LOT_ATT12 = g.First().LOT_ATT12,
                       TS = g.First().TS,
                       UDF01 = g.First().UDF01,
                       UDF02 = g.First().UDF02,
                       UDF03 = g.First().UDF03,
                       UDF04 = g.First().UDF04,
                       UDF05 = g.First().UDF05,
                       EDIT_PERSON = g.First().EDIT_PERSON,
                       EDIT_TIME = g.First().EDIT_TIME,
                       VAS_QTY = g.Sum(k => k.VAS_QTY),
                       VAS_ALLOCATED_QTY = g.Sum(k => k.VAS_ALLOCATED_QTY),
                       VAS_PICKED_QTY = g.Sum(k => k.VAS_PICKED_QTY),
                       VASED_QTY = g.Sum(k => k.VASED_QTY),

                   });

                //源单据类型、源单据ID、源单据行ID、仓库、货主、SKU、批属性、非匹配属性
                var result = _allocationMgr.AutoAllocateVasOrderToShipp(vasDetailList.Where(p => p.VAS_ORDER_ID == vasDetailList.First().VAS_ORDER_ID && p.WH_ID == vasDetailList.First().WH_ID && p.OWNER_ID == vasDetailList.First().OWNER_ID).First().ORDER_TYPE,
                    vasOrderIdList, lineIdList, groupVasOrderIdList.ToList(), 1);
            }



        }
        #endregion
        #region 自动建单之vas批量完工出库单回退内容对齐BACK
        /// <summary>
        /// VAS完工自动出库待出队列内容return
        /// </summary>
        /// <param name="finishDetailList"></param>
        private void CancelAutoAllocatePickToShippBACK(List<vas_finish_detail> finishDetailList)
        {
            //自动分配出库单
            var vasOrderIdList = finishDetailList.ToList().GroupBy(p => new { p.VAS_ORDER_ID }).Select(p => p.First().VAS_ORDER_ID).ToList();
            // Same reassignment of distinct order IDs as in CancelAutoAllocatePickToShipp.
            vasOrderIdList = finishDetailList.ToList().Select(p => p.VAS_ORDER_ID).Distinct().ToList();//需求来源
            // All order lines of the batch's orders, used for the order-type lookup and handed to
            // the allocator.
            var orderLine = _repo.Query<VasOrderDetail>(p => vasOrderIdList.Contains(p.VAS_ORDER_ID));
            // Differs from CancelAutoAllocatePickToShipp in three ways: it groups by location and
            // ALLOC_ATT01-05, copies ALLOC_ATT01-12, and calls
            // _allocationMgr.AutoAllocatePickToShippBACK. Mode 2, the first-order line IDs and the
            // First-based order-type lookup are the same.
            var lineIdList = finishDetailList.Where(p => p.VAS_ORDER_ID == finishDetailList.First().VAS_ORDER_ID).ToList().Select(p => p.LINE_ID).Distinct().ToList();
            //根据唯一坐标合计汇总数量
            var groupFinishList = finishDetailList
                   .GroupBy(m => new { m.VAS_ORDER_ID, m.WH_ID, m.OWNER_ID, m.LOC_ID, m.SKU_ID, m.ALLOC_ATT01, m.ALLOC_ATT02, m.ALLOC_ATT03, m.ALLOC_ATT04, m.ALLOC_ATT05 })
                  .Select(g => new vas_finish_detail()
                  {
                      VAS_ORDER_ID = g.First().VAS_ORDER_ID,
                      LINE_ID = g.First().LINE_ID,
                      WH_ID = g.First().WH_ID,
                      VAS_ORDER_TYPE = g.First().VAS_ORDER_TYPE,
                      OWNER_ID = g.First().OWNER_ID,
                      HOST_COMPANY_CODE = g.First().HOST_COMPANY_CODE,
                      CUST_CODE_ID = g.First().CUST_CODE_ID,
                      SKU_ID = g.First().SKU_ID,
                      PACK_ID = g.First().PACK_ID,
                      LOC_ID = g.First().LOC_ID,
                      LPN_ID = g.First().LPN_ID,
                      LOT_ID = g.First().LOT_ID,
                      BATCH_ID = g.First().BATCH_ID,
                      ALLOCATED_QTY = g.First().ALLOCATED_QTY,
                      PICKED_QTY = g.First().PICKED_QTY,
                      INV_QTY = g.First().INV_QTY,
                      ALLOC_ATT01 = g.First().ALLOC_ATT01,
                      ALLOC_ATT02 = g.First().ALLOC_ATT02,
                      ALLOC_ATT03 = g.First().ALLOC_ATT03,
                      ALLOC_ATT04 = g.First().ALLOC_ATT04,
                      ALLOC_ATT05 = g.First().ALLOC_ATT05,
                      ALLOC_ATT06 = g.First().ALLOC_ATT06,
                      ALLOC_ATT07 = g.First().ALLOC_ATT07,
                      ALLOC_ATT08 = g.First().ALLOC_ATT08,
                      ALLOC_ATT09 = g.First().ALLOC_ATT09,
                      ALLOC_ATT10 = g.First().ALLOC_ATT10,
                      ALLOC_ATT11 = g.First().ALLOC_ATT11,
                      ALLOC_ATT12 = g.First().ALLOC_ATT12,
                      LOT_ATT01 = g.First().LOT_ATT01,
                      LOT_ATT02 = g.First().LOT_ATT02,
                      LOT_ATT03 = g.First().LOT_ATT03,
                      LOT_ATT04 = g.First().LOT_ATT04,
                      LOT_ATT05 = g.First().LOT_ATT05,
                      LOT_ATT06 = g.First().LOT_ATT06,
                      LOT_ATT07 = g.First().LOT_ATT07,
                      LOT_ATT08 = g.First().LOT_ATT08,
                      LOT_ATT09 = g.First().LOT_ATT09,
                      LOT_ATT10 = g.First().LOT_ATT10,
                      LOT_ATT11 = g.First().LOT_ATT11,
                      LOT_ATT12 = g.First().LOT_ATT12,
                      TS = g.First().TS,
                      UDF01 = g.First().UDF01,
                      UDF02 = g.First().UDF02,
                      UDF03 = g.First().UDF03,
                      UDF04 = g.First().UDF04,
                      UDF05 = g.First().UDF05,
                      EDIT_PERSON = g.First().EDIT_PERSON,
                      EDIT_TIME = g.First().EDIT_TIME,
                      QTY = g.Sum(k => k.QTY),

                  });

            //源单据类型、源单据ID、源单据行ID、仓库、货主、SKU、批属性、非匹配属性
            var result = _allocationMgr.AutoAllocatePickToShippBACK(orderLine.Where(p => p.VAS_ORDER_ID == finishDetailList.First().VAS_ORDER_ID && p.WH_ID == finishDetailList.First().WH_ID && p.OWNER_ID == finishDetailList.First().OWNER_ID).First().ORDER_TYPE,
                vasOrderIdList, lineIdList, groupFinishList.ToList(), orderLine, 2);
        }

        #endregion
    }
}
