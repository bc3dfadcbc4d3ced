/*
 * Holds the private detail checks, the OMS user-field mapping and the WMS allocation step of the
 * outbound transfer service. The check helpers throw a BusinessException with a localized message,
 * so the caller stops at the first rule that fails. SaveOrgDetailInfo and RollbackToOrginalInfo
 * share the _tempOrgDetail field, and a snapshot must be taken before a detail is changed for the
 * rollback to restore anything. Allocate validates first, then runs AllocateMain inside a database
 * transaction, and reports the outcome as a SyncResult instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Applications.Utils;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Mobile.Model.Log;
using SCM.Contract.WebApi.Model;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Dapper.Eum;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Message;
using SCM.WMS7.Service.Utl.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using LogLevel = Quantum.FrameWorkCore.Log.LogLevel;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 出库通知 - 服务类
    /// </summary>
    public partial class InvOtransferService : IIInvOtransferService
    {
        #region Private 方法

        /// <summary>
        /// Copies the key and the three mutable fields into _tempOrgDetail, replacing any earlier
        /// snapshot, so only the most recently saved detail can be restored.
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
                OTRANSFER_CONFIRM_QTY = detail.OTRANSFER_CONFIRM_QTY,
            };
        }
        private void RollbackToOrginalInfo(inv_otransfer_detail detail)
        {
            // Restores nothing unless a snapshot exists and was taken from the same transfer and
            // line. A snapshot of another detail is ignored, not applied.
            if (_tempOrgDetail is not null && _tempOrgDetail.OTRANSFER_ID == detail.OTRANSFER_ID && _tempOrgDetail.LINE_ID == detail.LINE_ID)
            {
                // Only status, allocated quantity and confirmed quantity are restored. Other
                // fields changed since the snapshot keep their new values.
                detail.OTRANSFER_STATUS_SC = _tempOrgDetail.OTRANSFER_STATUS_SC;
                detail.OTRANSFER_ALLOCATED_QTY = _tempOrgDetail.OTRANSFER_ALLOCATED_QTY;
                detail.OTRANSFER_CONFIRM_QTY = _tempOrgDetail.OTRANSFER_CONFIRM_QTY;
            }
        }

        /// <summary> 验证明细是否已经分配 </summary>
        private void CheckDetailAllocatedQty(inv_otransfer_detail detail)
        {
            // A null allocated quantity counts as zero here, so a detail that was never allocated
            // fails the same way as one allocated to 0.
            if (detail.OTRANSFER_ALLOCATED_QTY.GetValueOrDefault() == 0)
            {
                throw new BusinessException(C.R("Inv_000103"));
            }
        }
        /// <summary> 检验明细是否在指定的状态里面 </summary>
        private void CheckDetailAllocatedStatus(inv_otransfer_detail detail, params int[] status)
        {
            // An empty status list skips the check. Otherwise the message lists the display name
            // of every allowed status, not the detail's current one.
            if (status.Length != 0 && !status.Contains(detail.OTRANSFER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000152"), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        /// <summary> 检查明细是否还有未分配的数量 </summary>
        private void CheckDetailQty(inv_otransfer_detail detail)
        {
            // The remaining quantity is ordered minus allocated minus confirmed. For example, 10 −
            // 6 − 4 = 0 throws, while 10 − 5 − 4 = 1 passes.
            if (detail.OTRANSFER_QTY.GetDecValue()
                - detail.OTRANSFER_ALLOCATED_QTY.GetDecValue()
                - detail.OTRANSFER_CONFIRM_QTY.GetDecValue() <= 0m)
            {
                throw new BusinessException(C.R("Inv_000082"));
            }
        }


        /// <summary>
        /// 生成要反馈到OMS的外部仓库单自定义字段数据
        /// </summary>
        /// <param name="order">出库单</param>
        /// <returns></returns>
        private OmsOTransferUdfDTO GenerateOmsOTransferUdfData(inv_otransfer order)
        {
            // Maps the order's OMS transfer id, its nineteen user-defined fields and its remark
            // one to one into the DTO, without transforming any value.
            return new OmsOTransferUdfDTO()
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
                OtrRemark = order.OTR_REMARK
            };
        }
        #endregion Private 方法

        #region 事务处理
        /// <summary> 配货操作(WMS使用) </summary>
        public SyncResult Allocate()
        {
            var otranStatus = InvOtransferStatus.Allocated;
            // Any exception from these checks becomes an "N" result with its message, returned
            // before a transaction is opened.
            try
            {
                CheckExist();
                CheckOrderStatus(InvOtransferStatus.New, InvOtransferStatus.PartAllocated);
                CheckFlow(otranStatus, false);
                CheckWavePickTaskDoing();
            }
            catch (Exception ex)
            {
                return new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message };
            }
            // The using declaration disposes the transaction when Allocate returns, on both the
            // success path and the error path.
            using var transaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                AllocateMain();
                transaction.Commit();
                // The message is sent only after the commit, so it never announces an allocation
                // that was not saved. A send failure is only logged, as the allocation is saved.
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
                // Reset and Rollback share one try block, so if Reset throws, Rollback is skipped
                // and only a debug entry is logged. The caller still gets the original error.
                try
                {
                    _unitofWork.Reset();
                    transaction.Rollback();
                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }
                // The log entry puts a localized prefix before the original message, and the
                // caller receives only the original message.
                LogEx.LogInfo($"{C.R("Inv_000153")}{ex.Message}");
                return new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message };
            }
            // "Y" means the allocation was committed. It is returned even when sending the message
            // failed.
            return new SyncResult() { IS_OK = "Y" };
        }
        #endregion
    }
}
