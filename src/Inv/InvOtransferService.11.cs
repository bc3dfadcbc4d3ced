/*
 * This part of the ownership-transfer service holds the allocation entry point and the helpers
 * around it: a one-line snapshot with rollback, line checks, and the event messages sent after a
 * state change. Allocate runs its header checks outside any transaction, then runs AllocateMain
 * inside one and commits. Only after the commit does it send the allocation message, and a failure
 * there is logged rather than returned. The message methods read the shared _order and Details.
 * For orders from OMS they queue an OMS status event, with inventory sums unless the owner syncs
 * by API, and they always queue a WMS event log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.QueryModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Serialization;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using CommonMethod = SCM.WMS7.Service.Common.CommonMethod;
using SysCodeSetting = SCM.WMS7.Service.Common.SysCodeSetting;
using SCM.Contract.Log;
using SCM.RoleManage.DTO;
using SCM.WMS7.Proxy.ThirdParty;
using UnityTool = SCM.WMS7.Service.Tools.UnityTool;
using MessageTool = SCM.WMS7.Service.Tools.MessageTool;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>   货权转移单 </summary>
    public partial class InvOtransferService : SCM.WMS7.Service.IService.IIInvOtransferService
    {
        /// <summary>
        /// Copies the line's key plus its status, allocated and confirmed quantities into the
        /// single _tempOrgDetail slot, so each call overwrites the previous snapshot and only the
        /// latest line can be restored.
        /// </summary>
        private void SaveOrgDetailInfo(inv_otransfer_detail detail)
        {
            _tempOrgDetail = new inv_otransfer_detail
            {
                OTRANSFER_ID = detail.OTRANSFER_ID,
                LINE_ID = detail.LINE_ID,
                OMS_TRANSFER_LINE_ID = detail.OMS_TRANSFER_LINE_ID,
                OTRANSFER_STATUS_SC = detail.OTRANSFER_STATUS_SC,
                OTRANSFER_ALLOCATED_QTY = detail.OTRANSFER_ALLOCATED_QTY,
                OTRANSFER_CONFIRM_QTY = detail.OTRANSFER_CONFIRM_QTY
            };
        }

        /// <summary>
        /// Restores only when a snapshot exists for the same OTRANSFER_ID and LINE_ID, and
        /// otherwise leaves the line untouched. Only the status and the two quantities are written
        /// back.
        /// </summary>
        private void RollbackToOrginalInfo(inv_otransfer_detail detail)
        {
            if (null != _tempOrgDetail && _tempOrgDetail.OTRANSFER_ID == detail.OTRANSFER_ID &&
                _tempOrgDetail.LINE_ID == detail.LINE_ID)
            {
                detail.OTRANSFER_STATUS_SC = _tempOrgDetail.OTRANSFER_STATUS_SC;
                detail.OTRANSFER_ALLOCATED_QTY = _tempOrgDetail.OTRANSFER_ALLOCATED_QTY;
                detail.OTRANSFER_CONFIRM_QTY = _tempOrgDetail.OTRANSFER_CONFIRM_QTY;
            }
        }

        private void CheckDetailAllocatedQty(inv_otransfer_detail detail)
        {
            // GetValueOrDefault makes a null allocated quantity count as zero, so both null and 0
            // throw. A negative value passes.
            if (detail.OTRANSFER_ALLOCATED_QTY.GetValueOrDefault() == 0)
            {
                throw new BusinessException(C.R("Inv_000103"));
            }
        }

        private void CheckDetailAllocatedStatus(inv_otransfer_detail detail, params int[] status)
        {
            // An empty status list skips the check. Otherwise the error lists the allowed statuses
            // by their code names, e.g. passing A and B for a line in status C throws a message
            // naming A and B.
            if (status.Length > 0 && !status.Contains(detail.OTRANSFER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000152"), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        private void CheckDetailQty(inv_otransfer_detail detail)
        {
            // Open quantity is ordered minus allocated minus confirmed, e.g. 10 - 6 - 4 = 0
            // throws, while 10 - 5 - 4 = 1 passes.
            if (CommonMethod.GetDecValue(detail.OTRANSFER_QTY) - CommonMethod.GetDecValue(detail.OTRANSFER_ALLOCATED_QTY) -
                CommonMethod.GetDecValue(detail.OTRANSFER_CONFIRM_QTY) <= 0)
            {
                throw new BusinessException(C.R("Inv_000082"));
            }
        }

        private void SendConfirmMessage()
        {
            // The session id and user are read here on the calling thread, so the background task
            // below uses the caller's values.
            var userssid = UserContext.GetUserSessionID();
            var user = User;

            // wh is passed by ref to GetCreateChildContainer, which creates the scope whose
            // container the task resolves its services from.
            var wh = _unity.Resolve<WHConfigQueryDTO>();
            var isApiSyncTranData = CommonMethod.IsApiSyncTransData(_unity, _order.OWNER_ID);
            // RunTask starts the OMS part as a separate task, so this method does not wait for the
            // OMS status event or the UDF push.
            Common.MultiTaskFactory.RunTask(() =>
            {
                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var taskUnity = scope.WorkContext as IWmsWorkContext;
                    if (_order.ORDER_FROM_SC == "FromOms")
                    {
                        //直接发信息
                        var crudRepo = taskUnity.Resolve<CrudRepositoryBase>();

                        var otransferId = _order.OTRANSFER_ID;

                        // Owner and target owner come from the first detail, so Details must not
                        // be empty or First throws.
                        var ownerId = Details.First().OWNER_ID;
                        var toOwnerId = Details.First().TO_OWNER_ID;
                        var skus = Details.Select(s => s.SKU_ID).Distinct().ToArray();
                        var toSkus = Details.Select(s => s.TO_SKU_ID).Distinct().ToArray();

                        // With API sync on, both lists are empty and the flag travels as the last
                        // message argument. Otherwise SKU ids are joined with ',' between quotes,
                        // e.g. A and B give A','B.
                        var orglist = isApiSyncTranData
                            ? new List<InvSumByOwnerSku>()
                            : CommonMethod.GetInvSumByOwnerSkuList(taskUnity, ownerId, string.Join("','", skus));
                        var tolist = isApiSyncTranData
                            ? new List<InvSumByOwnerSku>()
                            : CommonMethod.GetInvSumByOwnerSkuList(taskUnity, toOwnerId, string.Join("','", toSkus));

                        var msgArgs = BuildMessageArgs(orglist, tolist);

                        var otransferDetailHistoryDto = BuildMessageHistoryArgs(taskUnity);

                        // Unlike SendStatusMessage, the order status here is always Confirmed, not
                        // the current value of _order.
                        var para = new List<string>
                        {
                            "OTRANSFER",
                            "30",
                            _order.OMS_TRANSFER_ID,
                            InvOtransferStatus.Confirmed.ToString(),
                            user.UserID,
                            msgArgs.JsonSerializer(),
                            otransferDetailHistoryDto.JsonSerializer(),
                            isApiSyncTranData.ToString()
                        };

                        ScopedTask.Run(logUnity => MessageTool.SaveEventLog("OMS", C.R("OMS订单状态更新"), para.JsonSerializer(), User, userssid, null, null, _order.WH_ID, _order.OMS_TRANSFER_ID, _whModel));

                        // Reads the order again by id through the task's repository, and the UDF
                        // push is built from that row rather than from _order.
                        var order = crudRepo.GetByID<inv_otransfer>((object)otransferId);
                        var model = GenerateOmsOTransferUdfData(order);

                        // Sends the OMS transfer id, UDF1 to UDF19 and the remark to OMS.
                        SCMOMSClient.GetInstance().UpdateOTransferUdf(model);
                    }
                }
            });

            // Queued outside the FromOms branch, so every confirmed order gets a WMS log carrying
            // _order mapped to InvOtransferEditDTO.
            ScopedTask.Run(taskUnity => MessageTool.SaveEventLog("WMS", "货权转移确认", 
                       WmsAutoMapper.Mapper.Map<inv_otransfer, InvOtransferEditDTO>(_order).JsonSerializer(), user
                       , userssid, null, null, null, null, _whModel));
        }

        /// <summary>
        /// The confirmed transfer records of this order, read through the given (task) container (InvFunction.GetOTHistoryList).
        /// </summary>
        private List<SCM.WMS7.DTO.Edit.BillingEdits.OwnerTransferDetailHistoryDto> BuildMessageHistoryArgs(IWmsWorkContext unity)
        {
            return unity.Resolve<InvFunction>().GetOTHistoryList(unity, _order);
        }

        /// <summary>
        /// 分配消息: as SendConfirmMessage does, the OMS status event of an order from OMS (here with the allocated status and no confirmed records yet) and the WMS event log of the order.
        /// </summary>
        private void SendAllocateMessage()
        {
            SendStatusMessage("货权转移分配");
        }

        /// <summary>
        /// 取消消息: as SendConfirmMessage does, the OMS status event of an order from OMS (with the status the cancel left) and the WMS event log of the order.
        /// </summary>
        private void SendCancelMessage()
        {
            SendStatusMessage("货权转移取消");
        }

        /// <summary>
        /// The OMS status-update event (the layout SendConfirmMessage uses: type, process status, OMS id, order status, user, line args, history, api-sync flag) for an order from OMS, then the WMS event log named eventName.
        /// </summary>
        private void SendStatusMessage(string eventName)
        {
            // Unlike SendConfirmMessage, this runs on the caller's _unity container, so the
            // inventory sums and history are read before the method returns, and only the log
            // writes are queued.
            var userssid = UserContext.GetUserSessionID();
            var user = User;
            if (_order.ORDER_FROM_SC == "FromOms")
            {
                var isApiSyncTranData = CommonMethod.IsApiSyncTransData(_unity, _order.OWNER_ID);
                // Same first-detail rule as the confirm path: an empty Details throws here.
                var orglist = isApiSyncTranData ? new List<InvSumByOwnerSku>() : CommonMethod.GetInvSumByOwnerSkuList(_unity, Details.First().OWNER_ID, string.Join("','", Details.Select(s => s.SKU_ID).Distinct()));
                var tolist = isApiSyncTranData ? new List<InvSumByOwnerSku>() : CommonMethod.GetInvSumByOwnerSkuList(_unity, Details.First().TO_OWNER_ID, string.Join("','", Details.Select(s => s.TO_SKU_ID).Distinct()));
                // The order status sent is whatever _order holds at call time. After Allocate,
                // that is the status AllocateMain left on it.
                var para = new List<string>
                {
                    "OTRANSFER",
                    "30",
                    _order.OMS_TRANSFER_ID,
                    _order.OTRANSFER_STATUS_SC.ToString(),
                    user.UserID,
                    BuildMessageArgs(orglist, tolist).JsonSerializer(),
                    BuildMessageHistoryArgs(_unity).JsonSerializer(),
                    isApiSyncTranData.ToString()
                };
                ScopedTask.Run(logUnity => MessageTool.SaveEventLog("OMS", C.R("OMS订单状态更新"), para.JsonSerializer(), user, userssid, null, null, _order.WH_ID, _order.OMS_TRANSFER_ID, _whModel));
            }
            ScopedTask.Run(taskUnity => MessageTool.SaveEventLog("WMS", eventName,
                       WmsAutoMapper.Mapper.Map<inv_otransfer, InvOtransferEditDTO>(_order).JsonSerializer(), user
                       , userssid, null, null, null, null, _whModel));
        }

        private OmsOTransferUdfDTO GenerateOmsOTransferUdfData(inv_otransfer order)
        {
            // Only the OMS id, the nineteen UDFs and the remark are mapped.
            return new OmsOTransferUdfDTO
            {
                OtransferId = order.OMS_TRANSFER_ID,
                OtrUdf1 = order.OTR_UDF1,
                OtrUdf2 = order.OTR_UDF2,
                OtrUdf3 = order.OTR_UDF3,
                OtrUdf4 = order.OTR_UDF4,
                OtrUdf5 = order.OTR_UDF5,
                OtrUdf6 = order.OTR_UDF6,
                OtrUdf7 = order.OTR_UDF7,
                OtrUdf8 = order.OTR_UDF8,
                OtrUdf9 = order.OTR_UDF9,
                OtrUdf10 = order.OTR_UDF10,
                OtrUdf11 = order.OTR_UDF11,
                OtrUdf12 = order.OTR_UDF12,
                OtrUdf13 = order.OTR_UDF13,
                OtrUdf14 = order.OTR_UDF14,
                OtrUdf15 = order.OTR_UDF15,
                OtrUdf16 = order.OTR_UDF16,
                OtrUdf17 = order.OTR_UDF17,
                OtrUdf18 = order.OTR_UDF18,
                OtrUdf19 = order.OTR_UDF19,
                OtrRemark = order.OTR_REMARK,
            };
        }

        /// <summary>    分配 </summary>
        public SyncResult Allocate()
        {
            // The target status that CheckFlow validates the move against.
            int status = InvOtransferStatus.Allocated;

            // The four checks run before a transaction is opened. Any exception from them becomes
            // an IS_OK "N" result carrying its message instead of being thrown.
            try
            {
                CheckExist();
                CheckOrderStatus(InvOtransferStatus.New, InvOtransferStatus.PartAllocated);
                CheckFlow(status);
                CheckWavePickTaskDoing();
            }
            catch (Exception ex)
            {
                return new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message };
            }

            // The using declaration disposes the transaction when the method exits, on every
            // return path.
            using var trans = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                AllocateMain();

                // The allocation messages are sent only after the commit. A send failure is only
                // logged, as the allocation is saved.
                trans.Commit();

                try
                {
                    SendAllocateMessage();
                }
                catch (Exception sendEx)
                {
                    LogEx.LogInfo(sendEx.Message);
                }
            }
            catch (Exception ex)
            {
                // _unitofWork.Reset runs before Rollback. Errors from either are only logged at
                // debug level, so the caller still receives the original failure message.
                try
                {
                    _unitofWork.Reset();
                    trans.Rollback();
                }
                catch (Exception exx)
                {
                    LogEx.LogDebug(exx.Message);
                }
                // The failure is logged with the Inv_000153 text as a prefix and returned as IS_OK
                // "N".
                LogEx.LogInfo(C.R("Inv_000153") + ex.Message);
                return new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message };
            }

            // Reached only after a successful commit, so a failed message send never changes the
            // "Y" result.
            return new SyncResult { IS_OK = "Y" };
        }
    }
}
