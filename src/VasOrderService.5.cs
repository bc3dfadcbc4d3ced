/*
 * Handles picking for VAS orders. ConfirmPick(id) and DetailCancelPick call the pick or
 * cancel-pick routine for an order and collect one SyncResult per outcome. Each then, inside a
 * Commit callback, reloads the order details, updates the order status and writes an operation
 * log. ConfirmPick(dto) spreads a requested quantity across the matching allocated pick lines and
 * runs them through Picks. ExecConfirmPick wraps that call in a database transaction. Status
 * checks, status updates and logging depend on _vasOrder, so the order must be loaded through Init
 * before they run.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.CommonDto;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Message;
using Quantum.Interceptor;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.DataExchange;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Orm;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Linq;
using VasOrderStatus = SCM.WMS7.DTO.Enum.VasStatus;
using static Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.Service.VAS;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        public List<SyncResult> ConfirmPick(string vasOrderId)
        {
            // Per-line outcomes accumulate here. Failures are returned as IS_OK = "N" entries
            // rather than thrown, so a caller always receives a list.
            List<SyncResult> ResList = new List<SyncResult>();
            try
            {
                var o = GetVasOrderById(vasOrderId);
                Init(vasOrderId);
                // The status check and the common pick routine both run before anything is
                // committed. An exception from either goes to the catch block and becomes a single
                // failure entry.
                CheckVasOrderStatus(vasOrderId, VasOrderStatus.Picked);
                List<SyncResult> res1 = ComfirmPickCommon(vasOrderId, null, null);
                ResList.AddRange(res1);
                // An empty result from the common routine still yields one "N" entry for the
                // order. That entry is counted among the failures in the log written below.
                if (ResList.Count == 0)
                {
                    ResList.Add(new SyncResult() { DATA_ID = vasOrderId, IS_OK = "N", ERROR_MSG = R("VAS_000283") });
                }

                // The callback runs only after ResList is complete, so the logged success and
                // failure counts cover every line. The errMsg entry added after Commit is not part
                // of those counts.
                Commit(() =>
                {
                    var vasOrderDetails = GetVasOrderDetails(vasOrderId);
                    vasOrderDetails.ForEach(m =>
                    {
                        // Details are reloaded from the database so the status update reads the
                        // quantities written by the pick routine, not stale cached copies.
                        _repo.Reload(m);//重新从数据库中加载加过单据明细
                    });
                    var VAS_QTY = vasOrderDetails.Sum(p => p.VAS_QTY);
                    var PICKED_QTY = vasOrderDetails.Sum(p => p.VAS_PICKED_QTY);
                    var VASED_QTY = vasOrderDetails.Sum(p => p.VASED_QTY);
                    var ALLOCATED_QTY = vasOrderDetails.Sum(p => p.VAS_ALLOCATED_QTY);
                    // This path passes true to UpdateOrderStatus; the cancel path below passes
                    // false for the same target status.
                    UpdateOrderStatus(VasOrderStatus.Picked, true);
                    //业务日志
                    var st = CommonMethod.ConvertOperationStatus(ResList.Where(w => w.IS_OK == "Y").Count(),
                    ResList.Where(w => w.IS_OK == "N").Count());
                    this._operationLogProcessor.UdfLog(new UdfOperationInfo()
                    {
                        BussnessId = vasOrderId,
                        OperationModule = OperationModule.VAS,
                        Status = st,
                        OperationLog = $"#VAS_000289#:{ResList.Where(w => w.IS_OK == "Y").Count()},#VAS_000276#{ResList.Where(w => w.IS_OK == "N").Count()}",
                    });
                }, out var errMsg);
                //写总结果
                if (!string.IsNullOrEmpty(errMsg))
                {
                    ResList.Add(new SyncResult()
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = R("VAS_000273") + "," + R("VAS_000274") + ":" + errMsg
                    });
                }
            }
            catch (Exception ex)
            {

                // The exception is logged and turned into a result entry. Entries gathered before
                // the failure stay in the list.
                LogEx.LogError(ex);
                ResList.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = vasOrderId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = R("VAS_000288") + ":" + ex.Message
                });
            }
            return ResList;
        }

        public List<SyncResult> DetailCancelPick(string vasOrderId, List<string> listGuids)
        {
            List<SyncResult> ResList = new List<SyncResult>();
            try
            {
                var vasOrder = GetVasOrderById(vasOrderId);
                Init(vasOrderId);
                // The extra true argument to the status check differs from the confirm path. Only
                // the GUIDs in listGuids are handed to the cancel routine.
                CheckVasOrderStatus(vasOrderId, VasOrderStatus.Picked, true);
                List<SyncResult> res1 = CancelPickCommon(vasOrderId, listGuids);
                ResList.AddRange(res1);

                if (ResList.Count == 0)
                {
                    // As in ConfirmPick, an empty result is reported as one failure entry for the
                    // whole order.
                    ResList.Add(new SyncResult() { DATA_ID = vasOrderId, IS_OK = "N", ERROR_MSG = R("无数据") });
                }
                Commit(() =>
                {
                    var vasOrderDetails = GetVasOrderDetails(vasOrderId);
                    vasOrderDetails.ForEach(m =>
                    {
                        // The details are refreshed after the cancel so the status recalculation
                        // sees the reduced picked quantities.
                        _repo.Reload(m);//重新从数据库中加载加过单据明细
                    });
                    var VAS_QTY = vasOrderDetails.Sum(p => p.VAS_QTY);
                    var PICKED_QTY = vasOrderDetails.Sum(p => p.VAS_PICKED_QTY);
                    var VASED_QTY = vasOrderDetails.Sum(p => p.VASED_QTY);
                    var ALLOCATED_QTY = vasOrderDetails.Sum(p => p.VAS_ALLOCATED_QTY);
                    UpdateOrderStatus(VasOrderStatus.Picked, false);
                    //业务日志
                    var st = CommonMethod.ConvertOperationStatus(ResList.Where(w => w.IS_OK == "Y").Count(),
                    ResList.Where(w => w.IS_OK == "N").Count());
                    this._operationLogProcessor.UdfLog(new UdfOperationInfo()
                    {
                        BussnessId = vasOrderId,
                        OperationModule = OperationModule.VAS,
                        Status = st,
                        OperationLog = $"#VAS_000292#:{ResList.Where(w => w.IS_OK == "Y").Count()},#VAS_000276#{ResList.Where(w => w.IS_OK == "N").Count()}",
                    });
                }, out var errMsg);
                //写总结果
                if (!string.IsNullOrEmpty(errMsg))
                {
                    ResList.Add(new SyncResult()
                    {
                        DATA_ID = vasOrderId,
                        IS_OK = "N",
                        ERROR_MSG = R("VAS_000273") + "," + R("VAS_000274") + ":" + errMsg
                    });
                }
            }
            catch (Exception ex)
            {
                // Unlike ConfirmPick, this catch does not log the exception; it only reports it in
                // the result list.
                ResList.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = vasOrderId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = R("VAS_000288") + ":" + ex.Message
                });
            }
            return ResList;
        }

        public void CheckExist()
        {
            // Throws VAS_000007 when no order has been loaded into _vasOrder.
            if (_vasOrder == null)
            {
                throw new BusinessException(R("VAS_000007"));
            }
        }

        private void CheckPicks(List<vas_pick_detail> picks)
        {
            // An empty pick list is rejected with VAS_000019.
            if (picks.Count == 0) throw new BusinessException(R("VAS_000019"));
        }

        private void Init(vas_order vasOrder)
        {
            // _vasOrder is assigned before Reset is called.
            _vasOrder = vasOrder;
            Reset();
        }

        public WebApiResult ExecConfirmPick(VasPickDetailEditDTO pickDto)
        {
            // The explicit transaction spans the whole ConfirmPick call, including its own
            // _unitOfWork.Commit. The pick therefore persists only if transaction.Commit is
            // reached.
            var transaction = _unitOfWork.DataContext.Database.BeginTransaction();
            try
            {
                this.ConfirmPick(pickDto);
                _unitOfWork.Commit();
                transaction.Commit();
                return new WebApiResult() { EXEC_RESULT = "Y", ERROR_MSG = R("VAS_000056") };
            }
            catch (Exception ex)
            {

                try
                {
                    // A failing rollback is only logged at debug level, so the original error
                    // still comes back as an "N" result carrying its message.
                    transaction.Rollback();
                }
                catch (Exception ex1) //增加回滚机制
                {
                    LogEx.LogDebug(ex1.Message);
                }

                LogEx.LogError(ex);
                return new WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = string.Format(R("VAS_000057"), ex.Message) };
            }
            finally
            {
                transaction.Dispose();
            }
        }

        public void ConfirmPick(SCM.WMS7.DTO.Edit.VasPickDetailEditDTO pickDto)//给TOLOC赋值目标
        {
            if (String.IsNullOrEmpty(pickDto.VAS_ORDER_ID))
            {
                throw new BusinessException(R("VAS_000049"));
            }
            // CheckExist then stops processing when Init has left _vasOrder null.
            Init(pickDto.VAS_ORDER_ID);
            CheckExist();
            List<int> methodStatus = new List<int>() { VasOrderStatus.PartAllocated, VasOrderStatus.Allocated, VasOrderStatus.PartPicked, VasOrderStatus.PartVas, VasOrderStatus.PartPutaway }; //出库单状态检查
            // The order itself must be in one of these five states. New is added only afterwards,
            // so pick lines in New are accepted while an order in New is not.
            CheckOrderStatus(methodStatus.ToArray());
            var whconfig = _unity.Resolve<WHConfigQueryDTO>();
            methodStatus.Add(VasOrderStatus.New);
            DriveInLocMethod(pickDto);//拣货目标库位通过拣货配置得到

            var picks = _repo.GetByQuery<vas_pick_detail>(s => s.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID && methodStatus.Contains(s.VAS_STATUS_SC));
            // These rows are read untracked to avoid the locking that tracked entities caused. The
            // tracked list picks is still passed to Picks.
            var picks1 = _unitOfWork.DataContext.vas_pick_detail.AsNoTracking().Where(s => s.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID).ToList(); //因requery存在被跟踪的实体 导致数据被锁 改为只查询 主要是为了日志记录 容纳器
            var vas_details = _unitOfWork.DataContext.vas_order_detail.AsNoTracking().Where(q => q.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID).ToList();
            var availiblePicks = picks1.Where(s => methodStatus.Contains(s.VAS_STATUS_SC)).ToList();
            // Throws VAS_000058 when no pick line of the order has an allowed status.
            if (!availiblePicks.Any()) throw new BusinessException(R("VAS_000058"));
            var q = pickDto.PICKED_QTY;
            // The requested amount is kept in q. The DTO's PICKED_QTY is zeroed before the DTO is
            // used as the filter model below.
            pickDto.PICKED_QTY = 0;//执行拣货数量置0
            //筛选条件,按版本处理把补充完整数据解开
            SearchParameters parms = new SearchParameters();
            CommonMethod.GetSqlWhereByModel<VasPickDetailEditDTO, vas_pick_detail>(parms, pickDto);
            // The filter built from the DTO's fields is applied in memory to the untracked lines
            // that passed the status check.
            var forAllocate = availiblePicks.AsQueryable().Where(parms.QueryModel).ToList();//执行拣货的筛选条件

            if (forAllocate.Any())
            {
                // The request may not exceed the total allocated quantity of the filtered lines.
                // This check ensures the loop below always brings q down to zero.
                if (q > forAllocate.Sum(s => s.ALLOCATED_QTY))
                {
                    throw new BusinessException(R("VAS_000050"));
                };//执行拣货数量与可拣货种的数量对比
                var picks1_ = new List<vas_pick_detail>();
                // Worked example: q = 10 over lines allocated 4 and 8. The first line keeps 4 and
                // q drops to 6. The second line has ALLOCATED_QTY set to 6, q becomes 0, and the
                // loop breaks, leaving any later lines untouched.
                foreach (var item in forAllocate)
                {
                    if (q > item.ALLOCATED_QTY)
                    {
                        q = CommonMethod.GetDecReduce(q, item.ALLOCATED_QTY);
                    }
                    else
                    {
                        item.ALLOCATED_QTY = q;
                        q = 0;
                    }
                    // Target case, LPN and location overwrite a line's values only when the DTO
                    // supplies a non-empty value.
                    if (!String.IsNullOrEmpty(pickDto.TO_CASE_ID))
                    {
                        item.TO_CASE_ID = pickDto.TO_CASE_ID;
                    }
                    if (!String.IsNullOrEmpty(pickDto.TO_LPN_ID))
                    {
                        item.TO_LPN_ID = pickDto.TO_LPN_ID;
                    }
                    if (!String.IsNullOrEmpty(pickDto.TO_LOC))
                    {
                        item.TO_LOC = pickDto.TO_LOC;
                    }
                    CommonMethod.CheckQty<vas_pick_detail>(item);//拣货数量检查
                    picks1_.Add(item);
                    if (q == 0) break;
                }
                // Only the lines selected above, with any reduced last quantity, are picked,
                // together with the tracked lines and the order details.
                Picks(picks1_, picks, vas_details);//执行拣货
            }
            else throw new BusinessException(R("VAS_000058"));
            var vasOrderDetails = GetVasOrderDetails(pickDto.VAS_ORDER_ID);
            vasOrderDetails.ForEach(m =>
            {
                // The details are reloaded so the status update reflects the quantities changed by
                // Picks.
                _repo.Reload(m);//重新从数据库中加载加过单据明细
            });
            var PICKED_QTY = vasOrderDetails.Sum(p => p.VAS_PICKED_QTY + p.VASED_QTY);

            var VASED_QTY = vasOrderDetails.Sum(p => p.VAS_QTY);
            UpdateOrderStatus(VasOrderStatus.Picked, true);//修改vas单据状态

            this._operationLogProcessor.Log(new OperationInfo()
            {
                BussnessId = pickDto.VAS_ORDER_ID,
                OperationModule = OperationModule.VAS,
                Operation = OperationLog.Operation.ConfirmPicking
            });
            // Saves the status change and the log entry. When called through ExecConfirmPick, this
            // save is still inside the outer transaction.
            _unitOfWork.Commit();
        }
    }
}
