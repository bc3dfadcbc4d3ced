/*
 * Completes and ships load orders, and checks and records putaway for cases (shipping containers).
 * LoadOrderCompleted and LoadOrderShippinged both start with CheckLoadLocConverge, which requires
 * every container on the loads to have a LOC_CONVERGE location. Inside one ReadCommitted
 * transaction they then set each load order to PartLoad and its details to Load, stamp the Load
 * status row, and commit through the unit of work once per order. After that they call the
 * load-order service to complete loading, and LoadOrderShippinged also calls it to ship. Any
 * SyncResult with IS_OK "N" becomes a BusinessException that resets the unit of work and rolls the
 * transaction back. PutawayCheckCase validates a single case, while PutawayCheck writes the
 * LOC_CONVERGE value that CheckLoadLocConverge later demands and runs AutoFull on the affected
 * work orders.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 装车完成
        /// </summary>
        /// <param name="loadIds"></param>
        /// <param name="loadStatus"></param>
        /// <returns></returns>
        public string LoadOrderCompleted(List<string> loadIds, string loadStatus)
        {
            // Searches load orders on page 1 with an array condition on LOAD_ID, so all the
            // requested ids are looked up in one query.
            var result = _loadOrderService.SearchLoadOrder(
                CommonMethod.BuildSearchParameters(1, new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "LOAD_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Arr, Value = loadIds }), "");
            // Only a completely empty result fails. If some ids match and others do not, the
            // method carries on with the full list.
            if (result.Count == 0)
            {//没有获取到待装子单
                throw new BusinessException(C.R("不存在此装车单"));
            }
            // The location check runs before already-loaded orders are filtered out, so a
            // container without a location blocks the call even when its order is already loaded.
            CheckLoadLocConverge(loadIds);

            //已装车的装车单不再处理
            loadIds = loadIds.Where(id => _loadOrderService.GetLoadOrderEditDTOById(id)?.LOAD_STATUS != LoadOrderStatus.Load.ToString()).ToList();
            // The filter above calls GetLoadOrderEditDTOById once per id, and an id that returns
            // null is kept because null differs from "Load". If every order is already loaded, the
            // method returns an empty string without opening a transaction.
            if (loadIds.Count > 0)
            {
                #region 自动调整部分装完成及装车状态变化

                // All per-order unit-of-work commits below run inside this transaction, so they
                // stay uncommitted in the database until transaction.Commit and are undone by the
                // rollback in the catch.
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Orders and details for every id are fetched once, before the loop, and
                        // are then matched in memory per id.
                        var loadOrderList = _repo.GetByQuery<load_order>(c => loadIds.Contains(c.LOAD_ID), true);
                        var loadDetailList = _repo.GetByQuery<load_order_detail>(c => loadIds.Contains(c.LOAD_ID), true);
                        foreach (load_order_detail item in loadDetailList)
                        {
                            // Each detail's shipping order is checked before anything is changed,
                            // so an exception here aborts the call with no updates.
                            CheckShippingDiseaseType(item.SHIPPING_ORDER_ID);
                        }
                        // Only status rows whose STATUS is Load are loaded. Each order later uses
                        // at most the first matching row.
                        var statusInfo = _repo.GetByQuery<load_status>(s => loadIds.Contains(s.ORDER_ID) && s.STATUS == LoadOrderStatus.Load);
                        foreach (var loadId1 in loadIds)
                        {
                            // This is the first order whose LOAD_ID matches. An order with no
                            // details keeps its status but is still passed to Update below.
                            var loadOrder1 = loadOrderList.FirstOrDefault(c => c.LOAD_ID == loadId1);
                            var loadDetails = loadDetailList.Where(c => c.LOAD_ID == loadId1).ToList();
                            if (loadDetails.Any())
                            {
                                // The header becomes PartLoad while its details become Load. This
                                // method itself never sets the header to Load.
                                loadOrder1.LOAD_STATUS = LoadOrderStatus.PartLoad.ToString();
                                //更新装车单装车明细
                                loadDetails.ForEach(c =>
                                {
                                    // The loaded quantity is forced to the plan, whatever it was
                                    // before. For example, PLAN_LOAD_QTY 12 gives LOAD_QTY 12.
                                    c.LOAD_QTY = c.PLAN_LOAD_QTY;
                                    c.LOAD_STATUS = LoadOrderStatus.Load.ToString();
                                    c.UPDATED_BY = _user.UserID;
                                    c.UPDATED_DATE = DateTime.Now;
                                    _repo.Update(c);
                               
                                });
                              
                            }
                            //更更新装车单
                            _repo.Update(loadOrder1);
                            //更新装车状态
                            var loadStatus1 = statusInfo.FirstOrDefault(c => c.ORDER_ID == loadId1);
                            // Without a Load status row for this order, no execution time or user
                            // is recorded.
                            if (loadStatus1 != null)
                            {
                                loadStatus1.EXECUTE_B_DATE = DateTime.Now;
                                loadStatus1.EXECUTE_BY = _user.UserID;
                                loadStatus1.UPDATED_DATE = DateTime.Now;
                                loadStatus1.UPDATED_BY = _user.UserID;
                                _repo.Update(loadStatus1);
                            }
                            // Flushes this order's changes to the open transaction, which lets a
                            // later order's failure still roll back earlier ones.
                            _unitofWork.Commit();
                        }
                        //发起完成装车命令
                        List<SCM.WMS7.DTO.Other.SyncResult> syncResults = _loadOrderService.LoadCompleteById(loadIds, loadStatus);
                        // Collects the failed results, and their ERROR_MSG values are joined with
                        // commas into one exception message.
                        var errorList = syncResults.Where(c => c.IS_OK == "N").ToList();
                        if (errorList.Count > 0)
                            throw new BusinessException(string.Join(",", errorList.Select(c => c.ERROR_MSG).ToList()));
                        // The database changes become permanent only once the completion call has
                        // reported no failures.
                        transaction.Commit();
                        return string.Empty;
                    }
                    catch (Exception ex)
                    {
                        // Discards the changes the unit of work is tracking before the database
                        // rollback, so a later Commit does not write them again.
                        _unitofWork.Reset();
                        transaction.Rollback();
                        // Rethrows the caught exception to the caller after the rollback.
                        throw ex;
                    }
                }
                #endregion
            }
            // This is reached only when every requested order was already loaded.
            return string.Empty;
        }



        /// <summary>
        /// Unlike LoadOrderCompleted, this method does no existence search and does not skip
        /// already-loaded orders. Details here get only their LOAD_STATUS, with no LOAD_QTY or
        /// audit fields, completion uses the fixed status argument "30", and shipping follows
        /// completion.
        /// </summary>
        public string LoadOrderShippinged(List<string> loadIds)
        {
            CheckLoadLocConverge(loadIds);
            #region 自动调整部分装完成及装车状态变化

            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    var loadOrderList = _repo.GetByQuery<load_order>(c => loadIds.Contains(c.LOAD_ID), true);
                    var loadDetailList = _repo.GetByQuery<load_order_detail>(c => loadIds.Contains(c.LOAD_ID), true);
                    foreach (load_order_detail item in loadDetailList)
                    {
                        CheckShippingDiseaseType(item.SHIPPING_ORDER_ID);
                    }
                    var statusInfo = _repo.GetByQuery<load_status>(s => loadIds.Contains(s.ORDER_ID) && s.STATUS == LoadOrderStatus.Load);
                    foreach (var loadId in loadIds)
                    {
                        var loadOrder = loadOrderList.FirstOrDefault(c => c.LOAD_ID == loadId);
                        var loadDetails = loadDetailList.Where(c => c.LOAD_ID == loadId).ToList();
                        if (loadDetails.Any())
                        {
                            loadOrder.LOAD_STATUS = LoadOrderStatus.PartLoad.ToString();
                            //更新装车单装车明细
                            loadDetails.ForEach(c =>
                            {

                                // Only the status changes here, and LOAD_QTY and the
                                // updated-by/date fields are left as they were.
                                c.LOAD_STATUS = LoadOrderStatus.Load.ToString();
                                _repo.Update(c);
                               
                            });
                        }
                        //更更新装车单
                        _repo.Update(loadOrder);
                        //更新装车状态
                        var loadStatus = statusInfo.FirstOrDefault(c => c.ORDER_ID == loadId);
                        if (loadStatus != null)
                        {
                            loadStatus.EXECUTE_B_DATE = DateTime.Now;
                            loadStatus.EXECUTE_BY = _user.UserID;
                            loadStatus.UPDATED_DATE = DateTime.Now;
                            loadStatus.UPDATED_BY = _user.UserID;
                            _repo.Update(loadStatus);
                        }
                        _unitofWork.Commit();
                    }
                    //发起完成装车命令
                    List<SCM.WMS7.DTO.Other.SyncResult> syncResults = _loadOrderService.LoadCompleteById(loadIds, "30");
                    // A completion failure stops the method before shipping is attempted.
                    var errorList = syncResults.Where(c => c.IS_OK == "N").ToList();
                    if (errorList.Count > 0)
                        throw new BusinessException(string.Join(",", errorList.Select(c => c.ERROR_MSG).ToList()));
                    // Flushes any changes tracked after completion, before the shipping call runs
                    // in the same transaction.
                    _unitofWork.Commit();
                    // The shipping call receives the same load ids that were used for completion.
                    List<SCM.WMS7.DTO.Other.SyncResult> shippingResult = _loadOrderService.LoadShippingByPickIds(loadIds);
                    var loadErrorList = shippingResult.Where(c => c.IS_OK == "N").ToList();
                    if (loadErrorList.Count > 0)
                        throw new BusinessException(string.Join(",", shippingResult.Select(c => c.ERROR_MSG).ToList()));
                    // Completion and shipping are committed together, so a shipping failure also
                    // rolls back the status updates made above.
                    transaction.Commit();
                    return string.Empty;
                }
                catch (Exception ex)
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                    throw ex;
                }
            }



            #endregion

        }


        #region 校验兼容


        /// <summary>
        /// 校验装车单是否存在装车位
        /// </summary>
        /// <param name="loadIds"></param>
        private void CheckLoadLocConverge(List<string> loadIds)
        {
            // Finds containers on these loads whose LOC_CONVERGE is null or empty, meaning they
            // have no convergence location yet.
            var shipping_container = _repo.GetByQuery<shipping_container>(c =>
                 loadIds.Contains(c.LOAD_ID) &&
                string.IsNullOrEmpty(c.LOC_CONVERGE), true, true);
            if (shipping_container != null && shipping_container.Any())
            {
                // The message lists every such SHIPPING_CONTAINER_ID, joined with commas.
                throw new BusinessException(string.Format(C.R("[{0}]未移入装车位,无法完成装车"), string.Join(',', shipping_container.Select(x => x.SHIPPING_CONTAINER_ID).ToList())));
            }
        }


        #endregion

    
        /// <summary>
        /// Checks that the container exists, that it has packing-plan rows and that the first plan
        /// row is in FQC status. Only that first row's status is checked.
        /// </summary>
        public string PutawayCheckCase(string caseId)
        {
            // This stays a query, so Any below runs as an existence check in the database.
            var shippingContainers = _repo.GetQueryableByQuery<shipping_container>(c => c.SHIPPING_CONTAINER_ID == caseId);
            //判断是否存在此载具
            var isExists = shippingContainers.Any();
            if (!isExists)
                throw new BusinessException(string.Format(C.R("载具号{0}不存在"), caseId));
            // A container with no packing plan is reported with the same "does not exist" message
            // as a missing container.
            var tally_work_packing_plans = _repo.GetByQuery<tally_work_packing_plan>(c => c.CASE_ID == caseId);
            //判断是否存在此载具
            if (tally_work_packing_plans.Count == 0)
                throw new BusinessException(string.Format(C.R("载具号{0}不存在"), caseId));
            //是否已经封箱
            if (tally_work_packing_plans.First().WORK_STATUS != TallyWorkStatus.FQC)
                throw new BusinessException(string.Format(C.R("载具号{0}未封箱"), caseId));
            return string.Empty;
        }

        /// <summary>
        /// Makes no existence or seal checks itself, since PutawayCheckCase covers those. The
        /// location is converted to its database form before it is written.
        /// </summary>
        public string PutawayCheck(List<string> caseIds, string loc)
        {
            //转换库位格式
            loc = CommonMethod.CoventLoc2DbValue(loc, _unity);
            //更新载具的目标库位
            _repo.GetByQuery<shipping_container>(c => caseIds.Contains(c.SHIPPING_CONTAINER_ID))
                .ForEach(c => { c.LOC_CONVERGE = loc; _repo.Update(c); });
            //取得所有载具对应工作单
            var workOrders = _repo.GetByQuery<tally_work_packing_plan>(c => caseIds.Contains(c.CASE_ID))
                .Select(x => x.WORK_ORDER_ID).Distinct().ToList();
            // Each distinct work order behind the cases goes through AutoFull once, even when
            // several cases share that order.
            _repo.GetByIDs<tally_work_order>(x=>x.WORK_ORDER_ID, workOrders).ForEach(item => {  AutoFull(item); });
            // A single commit saves both the container locations and whatever AutoFull changed.
            _unitofWork.Commit();
            return string.Empty;
        }
    }
}
