/*
 * Confirms the finishing of processing work for an order's picked lines, and cancels that
 * confirmation for its finished lines. FinishConfirmCommon and CancelFinishConfirmCommon load the
 * lines that qualify, group them by SKU and pass the groups to MultiTaskFactory.GetResult.
 * GetResult then calls SaveFinishConfirm or SaveCancelFinishConfirm for each group. Those methods
 * save each line in its own child container, unit of work and database transaction, so a line that
 * fails returns an IS_OK "N" result and leaves the other lines as they are. Only after the
 * per-line work does UpdateVasOrderStatus reload the order and recompute its status inside Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.VasOrder;
using Quantum.Applications;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.VAS;
using System.Linq.Expressions;
using System.Transactions;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Contract;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Manufacture;
using SCM.WMS7.Model.Models.SchemaView;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 加工单service
    /// </summary>
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        /// <summary>
        /// 完工确认的共通逻辑
        /// </summary>
        /// <param name="vasOrderId">加工单ID</param>
        /// <param name="listGuids"></param>
        /// <returns></returns>
        private List<SyncResult> FinishConfirmCommon(string vasOrderId, List<string> listGuids = null)
        {
            List<SyncResult> ret = new List<SyncResult>();
            List<vas_pick_detail> lstPickDetail = null;
            // A non-empty GUID list limits the work to those pick lines; otherwise every pick line
            // of the order is taken. Either way, lines with no picked quantity are left out.
            if (listGuids != null && listGuids.Count > 0)
            {
                lstPickDetail = _repo.GetByQuery<vas_pick_detail>(q => listGuids.Contains(q.VAS_PICK_GUID) && q.PICKED_QTY > 0, true, false);
            }
            else
            {
                lstPickDetail = _repo.GetByQuery<vas_pick_detail>(q => q.VAS_ORDER_ID == vasOrderId && q.PICKED_QTY > 0, true, false);
            }
            // With nothing picked, the method stops with one failure result for the order, before
            // any save or status update.
            if (lstPickDetail == null || lstPickDetail.Count <= 0)
            {
                ret.Add(new SyncResult { DATA_ID = vasOrderId, IS_OK = "N", ERROR_MSG = R("VAS_000308") });
                return ret;
            }
            // Lines of the same SKU go into one group, and each group is handed on as a single
            // unit below.
            List<string> skuIdList = lstPickDetail.Select(s => s.SKU_ID).Distinct().ToList();

            List<SaveDelegate> saveList = new List<SaveDelegate>();
            List<object> objList = new List<object>();

            foreach (var item in skuIdList)
            {
                var queryDetail = from o in lstPickDetail
                                  where o.SKU_ID == item
                                  orderby o.VAS_ORDER_ID + o.LINE_ID.ToString() descending
                                  select o;
                var pickDetailList = queryDetail.ToList();
                SaveDelegate saveFinishConfirm = SaveFinishConfirm;
                // objList and saveList grow together, so the group at index i matches the delegate
                // at index i; every entry here is SaveFinishConfirm.
                objList.Add(pickDetailList);
                saveList.Add(saveFinishConfirm);
            }

            // The lambda receives a group and its index. It reads the current logical user and
            // session id here and passes them in, and SaveFinishConfirm sets them again with
            // SetLogicalLoginUser before it starts work.
            ret = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<vas_pick_detail>(objList), (d, i) =>
            {
                List<vas_pick_detail> t = d as List<vas_pick_detail>;
                return saveList[i](t, CommonMethod.GetLogicalLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID());
            });
            //通知OMS完工明细
            var finishDetailList = new List<vas_finish_detail>();
            // Only successful line results that have a DATA value are forwarded. DATA holds what
            // ExecuteVasFinishConfirm returned, read with "as vas_finish_detail", so a value of
            // any other type becomes null.
            ret.Where(p => p.IS_OK == "Y").ToList().ForEach(p =>
            {
                if (p.DATA != null)
                {
                    finishDetailList.Add(p.DATA as vas_finish_detail);
                }
            });
            // The message is sent before the order status is recalculated, so a later status
            // failure does not hold it back.
            SendFinishDetailMessageToOms(finishDetailList);

            string strErrinfo;
            // The status update runs after every line save. If it fails, the error is only logged,
            // and the returned list still holds only the per-line results.
            Commit(() =>
            {
                UpdateVasOrderStatus(vasOrderId);
            }, out strErrinfo);
            if (!string.IsNullOrEmpty(strErrinfo))
            {
                LogEx.LogError("[加工完成，自动分配拣货失败]:" + strErrinfo);
            }

            return ret;
        }

        /// <summary>
        /// 只有部分加工以及加工状态的加工单才允许取消
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <returns></returns>
        public List<SyncResult> CancelFinishConfirm(string vasOrderId)
        {
            List<SyncResult> ResList = new List<SyncResult>();
            try
            {
                Init(vasOrderId);
                var order = GetVasOrderById(vasOrderId);
                // An order in any other status raises a BusinessException here, and the catch
                // below turns it into a failure result.
                if (!new List<int> { VasStatus.PartVas, VasStatus.Vas }.Contains(order.VAS_STATUS_SC))
                {
                    throw new BusinessException("只有部分加工或加工 状态才能执行取消操作");
                }

                CheckVasOrderStatus(vasOrderId, VasStatus.Vas, true);
                List<SyncResult> res = CancelFinishConfirmCommon(vasOrderId, null);
                ResList.AddRange(res);
                // If the common logic returns an empty list, one "无数据" failure is added. Any
                // result at all, success or failure, leads to the cancel message being sent
                // instead.
                if (ResList.Count == 0)
                {
                    ResList.Add(new SyncResult() { WH_ID = "", DATA_ID = vasOrderId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = R("无数据") });
                }
                else
                {
                    //通知OMS该批货加工数有变化 OMS数量以此为准
                    SendVasCancelFinishMessage();
                }

                //更新相关数据
                string strErrinfo;
                // Unlike in FinishConfirmCommon, a status update error here goes back to the
                // caller as an extra failure result after the per-line results.
                Commit(() =>
                {
                    UpdateVasOrderStatus(vasOrderId);

                }, out strErrinfo);
                if (!string.IsNullOrEmpty(strErrinfo))
                {
                    ResList.Add(
                   new SyncResult()
                   {
                       DATA_ID = vasOrderId,
                       IS_OK = "N",
                       ERROR_MSG = R("更新状态失败") + "," + R("失败原因") + ":" + strErrinfo
                   });
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, including the status check above, adds one failure result to
                // whatever has been collected so far.
                ResList.Add(new SyncResult() { WH_ID = "", DATA_ID = vasOrderId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = R("BillingContractService_Check10") + ":" + ex.Message });
            }
            return ResList;
        }

        /// <summary>
        /// 取消完工确认的共通逻辑
        /// </summary>
        /// <param name="vasOrderId">加工单ID</param>
        /// <param name="listGuids"></param>  
        /// <returns></returns>
        private List<SyncResult> CancelFinishConfirmCommon(string vasOrderId, List<string> listGuids = null)
        {
            List<SyncResult> ret = new List<SyncResult>();
            List<vas_finish_detail> lstFinishDetail = null;
            // Lines are selected by the same rule as in FinishConfirmCommon, but from finish
            // lines: a non-empty GUID list selects by VAS_FINISH_GUID, otherwise the whole order
            // is taken. Only lines with a finished quantity above zero can be cancelled.
            if (listGuids != null && listGuids.Count > 0)
            {
                lstFinishDetail = _repo.GetByQuery<vas_finish_detail>(q => listGuids.Contains(q.VAS_FINISH_GUID) && q.VASED_QTY > 0);
            }
            else
            {
                lstFinishDetail = _repo.GetByQuery<vas_finish_detail>(q => q.VAS_ORDER_ID == vasOrderId && q.VASED_QTY > 0);
            }
            // With nothing finished, the method returns one failure for the order and saves
            // nothing.
            if (StringHelper.IsEmpty(lstFinishDetail))
            {
                ret.Add(new SyncResult { DATA_ID = vasOrderId, IS_OK = "N", ERROR_MSG = R("无满足条件的数据可取消完工") });
                return ret;
            }
            List<string> skuIdList = lstFinishDetail.Select(s => s.SKU_ID).Distinct().ToList();

            List<SaveDelegate> saveList = new List<SaveDelegate>();
            List<object> objList = new List<object>();

            foreach (var item in skuIdList)
            {
                // The same text-based descending sort as in FinishConfirmCommon orders the lines
                // within each SKU group.
                var queryDetail = from o in lstFinishDetail
                                  where o.SKU_ID == item
                                  orderby o.VAS_ORDER_ID + o.LINE_ID.ToString() descending
                                  select o;
                var pickDetailList = queryDetail.ToList();
                SaveDelegate saveFinishConfirm = SaveCancelFinishConfirm;
                objList.Add(pickDetailList);
                saveList.Add(saveFinishConfirm);
            }

            // Each SKU group goes to SaveCancelFinishConfirm, and the merged results are returned
            // as they are, so the caller sees one result per finish line.
            ret = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<vas_finish_detail>(objList), (d, i) =>
            {
                List<vas_finish_detail> t = d as List<vas_finish_detail>;
                return saveList[i](t, CommonMethod.GetLogicalLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID());
            });
            var finishDetailList = new List<vas_finish_detail>();
            ret.Where(p => p.IS_OK == "Y").ToList().ForEach(p =>
            {
                if (p.DATA != null)
                {
                    finishDetailList.Add(p.DATA as vas_finish_detail);
                }
            });

            return ret;
        }

        /// <summary>
        /// Matches SaveDelegate for finish confirmation. obj is read as a
        /// List&lt;vas_pick_detail&gt;, one SKU group. Each pick line is confirmed through
        /// ExecuteVasFinishConfirm and yields one result whose DATA is the value that call
        /// returned.
        /// </summary>
        public List<SyncResult> SaveFinishConfirm(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {

            List<SyncResult> ret = new List<SyncResult>();
            List<vas_pick_detail> list = obj as List<vas_pick_detail>;
            // Sets the logical user and session on the current thread before any line is
            // processed.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (var item in list)
            {
                // Each line gets a fresh child container and therefore its own unit of work. wh is
                // passed by ref, so a value the call sets is kept for the later lines.
                using (var childScope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    UnitOfWork<scmwmsContext>  uow = (childScope.WorkContext as Quantum.Framework.IWmsWorkContext).Resolve<UnitOfWork<scmwmsContext>>();
                    IDbContextTransaction transaction = uow.DataContext.Database.BeginTransaction();
                    try
                    {
                        var detail = ExecuteVasFinishConfirm(childScope.WorkContext as Quantum.Framework.IWmsWorkContext, uow, item, loginUser.UserID);
                       
                        // The unit of work saves first, inside the open transaction, and only then
                        // is the transaction committed. A failure in either step goes to the
                        // catch.
                        uow.Commit(true);
                        transaction.Commit();                       
                        ret.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.VAS_ORDER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "", DATA = detail });
                    }
                    catch (Exception ex)
                    {
                        // Both the unit of work and the transaction are reset, and the failure
                        // becomes this line's result; the loop then continues with the next line.
                        uow.Reset();
                        transaction.Rollback();                     
                        ret.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.VAS_ORDER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                    finally
                    {
                        // The transaction is disposed on both paths, committed or rolled back.
                        transaction.Dispose();
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// Matches SaveDelegate: cancels the finish of each finish line in obj (a
        /// List&lt;vas_finish_detail&gt; of one SKU) through ExecuteCancelFinishConfirm, each line in
        /// its own child container and transaction, as SaveFinishConfirm confirms them; the result
        /// of a line carries the reversal record as DATA.
        /// </summary>
        public List<SyncResult> SaveCancelFinishConfirm(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> ret = new List<SyncResult>();
            List<vas_finish_detail> list = obj as List<vas_finish_detail>;
            // Sets the logical user and session passed in by CancelFinishConfirmCommon before any
            // line is cancelled.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (var item in list)
            {
                using (var childScope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    UnitOfWork<scmwmsContext> uow = (childScope.WorkContext as Quantum.Framework.IWmsWorkContext).Resolve<UnitOfWork<scmwmsContext>>();
                    IDbContextTransaction transaction = uow.DataContext.Database.BeginTransaction();
                    try
                    {
                        var detail = ExecuteCancelFinishConfirm(childScope.WorkContext as Quantum.Framework.IWmsWorkContext, uow, item, loginUser.UserID);
                        // The steps run in the same order as in SaveFinishConfirm: the unit of
                        // work saves, then the transaction commits.
                        uow.Commit(true);
                        transaction.Commit();
                        ret.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.VAS_ORDER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "", DATA = detail });
                    }
                    catch (Exception ex)
                    {
                        // A failed cancel is undone for this line only; lines already cancelled in
                        // this group keep their commits.
                        uow.Reset();
                        transaction.Rollback();
                        ret.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.VAS_ORDER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                    finally
                    {
                        transaction.Dispose();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Re-reads the order vasOrderId and its lines (the per-line work saved them in its own
        /// contexts) and sets the order status from their quantities (UpdateOrderStatus); the
        /// finish step is stamped as reached while any finished quantity is left, and cleared
        /// when a cancel took it all back.
        /// </summary>
        private void UpdateVasOrderStatus(string vasOrderId)
        {
            Init(vasOrderId);
            _repo.Reload(_vasOrder);
            Details.ForEach(d => _repo.Reload(d));
            // VASED_QTY values 0, null and 0 sum to 0, so the flag is false; if any line holds 2,
            // the sum is 2 and the flag is true.
            UpdateOrderStatus(VasStatus.Vas, Details.Sum(d => d.VASED_QTY.GetValueOrDefault()) > decimal.Zero);
        }
    }
}
