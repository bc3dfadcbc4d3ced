/*
 * Handles move plans: it deletes detail lines and can release their allocations, deletes a whole
 * plan, allocates detail lines in batches, runs paged queries over plans and their detail and pick
 * views, and revokes billing invoices per plan. The methods share the loaded _order, Details and
 * _pickDetails state and the _unitofWork, which stages changes until Commit writes them.
 * DetailsDelete and RevokerBillingInvoice wrap those commits in explicit database transactions.
 * DetailsDelete calls Delete once no detail line is left, so the header removal runs inside its
 * transaction.
 */
using Dapper;
using MySqlConnector;
using Quantum.Framework;
using Quantum.Framework.PubFunction;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enums;
using Quantum.FrameWorkCore.Enums;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.IService;
using SCM.DashBoard.Service.Configration.ConfigserviceClient;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service.UserManage.OrgService;
using SCM.WMS7.DTO.BasicInfo.Pickup;
using SCM.WMS7.DTO.CommonProcedures;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InbountProductivity.Put;
using SCM.WMS7.DTO.Input.ThirdClient.WCS;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.TMSSchduling.DispatchOrder;
using SCM.WMS7.DTO.VAP.VasBilling;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Jobs.Sap;
using SCM.WMS7.Service.Jobs.Wms;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.VAP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvMoveService : IInvMoveService
    {
        #region Func

        /// <summary>
        /// 删除Details记录
        /// </summary>
        /// <param name="lineids">要删除的记录</param>
        /// <param name="isCancelAllocate">是否同步取消分配</param>
        public void DetailsDelete(List<decimal> lineids, bool isCancelAllocate = false)
        {
            // A ReadCommitted transaction spans every stock reversal, deletion and header update,
            // so a failure on any line rolls back the lines already processed.
            var trans = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                CheckExist();
                // Detail deletion is allowed only while the plan is New, partly or fully
                // allocated, or partly confirmed; any other status stops the call before anything
                // changes.
                CheckOrderStatus(InvMoveStatus.New, InvMoveStatus.PartAllocated,
                    InvMoveStatus.Allocated, InvMoveStatus.PartConfirmed);
                // Ids not present in Details are ignored, and a duplicate id selects its line only
                // once because the filter runs over Details.
                List<inv_move_detail> TDEL = this.Details.Where(q => lineids.Contains(q.LINE_ID)).ToList();
                if (isCancelAllocate)
                {
                    // Only pick rows still in New status are loaded, so confirmed picks are never
                    // released here; the field is overwritten for this call.
                    _pickDetails = _repo.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == _order.MOVE_ID && lineids.Contains(q.LINE_ID) && q.MOVE_STATUS_SC == InvMoveStatus.New, true);
                }

                foreach (var item in TDEL)
                {
                    if (isCancelAllocate)
                    {
                        var TransRecord = _unity.Resolve<InvTransRecord>();
                        // ToList snapshots this line's pick rows before the loop deletes them, and
                        // each row's MOVE_QTY goes to the stock procedure through GetDecReduce(0,
                        // qty).
                        foreach (var p in _pickDetails.Where(q => q.LINE_ID == item.LINE_ID).ToList())
                        {
                            //取消分配 移动占用量 到 待移入量
                            TransRecord.ExecuteSpInventory(_unitofWork, p, InvocationName.inv_move_pick_detail, OrderSourceType.NEW_ORDER, InvOperationType.MoveAllocate, CommonMethod.GetDecReduce(0, p.MOVE_QTY));
                            //清空占用
                            _repo.Delete(p);
                        }
                        // The line returns to New only if no non-New pick rows remain for it; a
                        // line with confirmed picks keeps its status and then fails the check
                        // below.
                        if (!_repo.GetByQuery<inv_move_pick_detail>(q => q.MOVE_ID == _order.MOVE_ID && q.LINE_ID == item.LINE_ID && q.MOVE_STATUS_SC != InvMoveStatus.New, true).Any())
                        {
                            item.MOVE_STATUS_SC = InvMoveStatus.New;
                        }
                    }

                    // Without isCancelAllocate, any line that is not already New fails here, so
                    // allocated lines can only be deleted when their allocation is cancelled in
                    // the same call; the throw aborts the whole batch.
                    if (CheckDetailStatus(item, InvMoveStatus.New).IS_OK == CommonValues.No)
                    {
                        throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Inv_000171"), item.LINE_ID));
                    }

                    // Header totals drop by each deleted line, e.g. a total move quantity of 100
                    // with a 30-quantity line deleted leaves 70.
                    _order.TOTAL_GROSS_WGT = _order.TOTAL_GROSS_WGT - item.TOTAL_GROSS_WGT;
                    _order.TOTAL_NET_WGT = _order.TOTAL_NET_WGT - item.TOTAL_NET_WGT;
                    _order.TOTAL_VOLUME = _order.TOTAL_VOLUME - item.TOTAL_VOLUME;
                    _order.TOTAL_MOVE_QTY = _order.TOTAL_MOVE_QTY - item.MOVE_QTY;
                    _repo.Delete<inv_move_detail>(item);
                    // Removing the line from the in-memory list keeps the emptiness check below
                    // accurate.
                    this.Details.Remove(item);
                }
                //明细被删除完毕
                if (!this.Details.Any())
                {
                    // The status is forced to New first because Delete rejects any other status.
                    _order.MOVE_STATUS_SC = InvMoveStatus.New;
                    Delete();
                }
                else
                {
                    UpdateOrderStatus(InvMoveStatus.Allocated, true);
                }
                // The unit of work saves the staged changes first, then the database transaction
                // makes them permanent.
                _unitofWork.Commit();
                trans.Commit();
            }
            catch (Exception ex)
            {
                // Reset and rollback have their own try, so a failure there is only logged and the
                // original exception is still rethrown.
                try
                {
                    _unitofWork.Reset();
                    trans.Rollback();
                }
                catch (Exception ex2)
                {
                    LogEx.LogDebug(ex2.Message);
                }
                throw ex;
            }
            finally
            {
                trans.Dispose();
            }
        }
        /// <summary>
        /// 删除
        /// </summary>
        public void Delete()
        {
            // Status history rows keyed by ORDER_ID are deleted before the header, and only a plan
            // in New status can be deleted.
            CheckExist();
            CheckOrderStatus(InvMoveStatus.New);
            _repo.Delete<inv_move_status>(d => d.ORDER_ID == _order.MOVE_ID);
            _repo.Delete(_order);
            // When called from DetailsDelete, this commit runs while the caller's transaction is
            // open, so that caller's rollback still covers it.
            _unitofWork.Commit();
        }
        #endregion

        #region 功能

        /// <summary>
        /// 明细批量分配
        /// </summary>
        /// <param name="invMoveDetailList">移动计划明细</param>
        public List<inv_move_pick_detail> DetailAllocate(List<inv_move_detail> invMoveDetailList)
        {
            var resultList = new List<inv_move_pick_detail>();

            // Null or empty input is rejected before any allocation runs.
            if (invMoveDetailList == null || !invMoveDetailList.Any())
            {
                throw new ArgumentException(C.R("Inv_000173"));
            }

            foreach (var invMoveDetail in invMoveDetailList)
            {
                // A line keeps its existing TRANSACTION_ID; otherwise one is built from the log
                // transaction id, a dash and the LINE_ID, e.g. LINE_ID 3 gives "<id>-3", and it is
                // stored back on the line.
                var transaction_id = string.IsNullOrEmpty(invMoveDetail.TRANSACTION_ID) ? LogEx.GetTransactionId() + "-" + invMoveDetail.LINE_ID.ToString() : invMoveDetail.TRANSACTION_ID;
                var pickDetailList = _invFucntion.ExecuteMoveAllocate(_unity, _unitofWork, invMoveDetail, loginUser.UserID, _wh, busID: transaction_id);
                invMoveDetail.TRANSACTION_ID = transaction_id;
                // Each line is committed on its own with no surrounding transaction, so lines
                // allocated before a failing one stay saved.
                _unitofWork.Commit();
                resultList.AddRange(pickDetailList);
            }
            operationLog.UdfLog(new UdfOperationInfo()
            {
                BussnessId = _order.MOVE_ID,
                Status = OperationStatus.Success,
                OperationModule = OperationModule.MOVE,
                OperationLog = "#明细##分配#"
            });
            // The header status is updated once, after every line has been allocated and logged.
            UpdateOrderStatus(InvMoveStatus.Allocated, false);
            _unitofWork.Commit();

            return resultList;
        }

        /// <summary>
        /// 查询 移动计划
        /// </summary>
        /// <param name="searchParam">参数</param>
        /// <returns>移动计划数据集合</returns>
        public List<SCM.WMS7.Model.Models.inv_move> Search(SearchParameters searchParam)
        {
            // Paging, filters and sorting come entirely from searchParam.
            var resultData = _repo.GetByPage<SCM.WMS7.Model.Models.inv_move>(searchParam).ToList();
            return resultData;
        }
        private void CheckSyncBillingMove(SCM.WMS7.Model.Models.inv_move move)
        {
            // Only plans whose IS_BILLING equals CommonValues.Yes can have their invoice revoked;
            // the throw is caught by the caller's loop and recorded as a failed result.
            if (CommonValues.Yes != move.IS_BILLING)
            {
                throw new BusinessException(string.Format(C.R("Inv_000176"), move.MOVE_ID));
            }
        }


        #region 明细列表分页查询
        /// <summary>
        /// 查询 移动计划
        /// </summary>
        /// <param name="searchParameters">参数</param>
        /// <returns>移动计划数据集合</returns>
        public List<InvMoveDetailQueryDTO> GetInvMoveDetailList(SearchParameters searchParameters)
        {
            var resultData = _repo.GetByPage<v_inv_move_detail>(searchParameters).ToList();

            return WmsAutoMapper.Mapper.Map<List<v_inv_move_detail>, List<InvMoveDetailQueryDTO>>(resultData);
        }
        #endregion

        #region  占用明细分页查询
        /// <summary>
        /// 查询 移动计划
        /// </summary>
        /// <param name="searchParameters">参数</param>
        /// <returns>移动计划数据集合</returns>
        public List<InvMovePickDetailQueryDTO> GetInvMovePickDetailList(SearchParameters searchParameters)
        {
            var resultData = _repo.GetByPage<v_inv_move_pick_detail>(searchParameters).ToList();

            return WmsAutoMapper.Mapper.Map<List<v_inv_move_pick_detail>, List<InvMovePickDetailQueryDTO>>(resultData);
        }
        #endregion
        #endregion

        public List<SyncResult> RevokerBillingInvoice(List<string> moveIds)
        {
            List<SyncResult> result = new List<SyncResult>();

            // Ids with no matching plan produce no result entry, so the result list can be shorter
            // than moveIds, and successful entries carry no id.
            List<inv_move> list = _repo.GetByQuery<inv_move>(x => moveIds.Contains(x.MOVE_ID));
            BillingService billingService = _unity.Resolve<BillingService>();

            // Each plan gets its own transaction, so a failure on one plan leaves the plans
            // already revoked committed.
            foreach (var inv_Move in list)
            {
                using IDbContextTransaction? tran = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    CheckSyncBillingMove(inv_Move);
                    billingService.DeleteBillingInvoice(inv_Move.MOVE_ID, DTO.Enum.BillBusinessType.Movement);
                    inv_Move.IS_BILLING = "N";

                    operationLog.Log(new OperationInfo()
                    {
                        BussnessId = inv_Move.MOVE_ID,
                        Operation = Operation.CancelInvoice,
                        OperationModule = OperationModule.MOVE,
                        Status = OperationStatus.Success,
                    });

                    _unitofWork.Commit();
                    tran.Commit();

                    result.Add(new SyncResult() { IS_OK = "Y" });

                    // The notification is sent only after both commits have succeeded for this
                    // plan.
                    billingService.SendMessageForDeleteBillingInvoice();
                }
                catch (Exception oException)
                {
                    tran.Rollback();
                    // A failed entry carries the exception message and the plan entity so the
                    // caller can tell which plan failed.
                    result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = oException.Message, DATA = inv_Move });
                }
                finally
                {
                    tran.Dispose();
                }

            }

            return result;
        }
    }
}
