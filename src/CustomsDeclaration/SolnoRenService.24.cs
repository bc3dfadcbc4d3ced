/*
 * Cancels inbound receipts, either whole orders or selected lines of one order, inside a database
 * transaction. The methods share instance fields: receipts, _receiptIds, receiptId, receiptModel,
 * _lineIds, processDetails, receiptDetails, noProcessStatus and _receiptHistories. Each method
 * reads the fields that earlier steps set, so the call order matters. Both public flows first
 * validate. Inside the transaction they undo receiving, then revert arrival, then cancel. They
 * save the unit of work before committing the transaction. On any failure they reset pending
 * changes, roll back and rethrow.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.ExceptionEx;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Extansion;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        #region private 方法
        /// <summary>
        /// 检查入库单
        /// </summary>
        private void CheckRecipts()
        {
            // An empty result fails the whole call, and the message lists every requested id.
            if (!receipts.Any())
            {
                throw new BusinessException($"{receiptIdFieldName}[{string.Join(",", _receiptIds)}],数据不存在");
            }

            // Each pass overwrites the receiptId and receiptModel fields, because
            // CheckReceiptModel reads them. Ids are matched against the external id or the
            // internal id, depending on _isExtId.
            foreach (var rel in _receiptIds)
            {
                receiptId = rel;
                receiptModel = _isExtId ? receipts.FirstOrDefault(n => n.EXTERNAL_RECEIPT_ID == receiptId)
                                    : receipts.FirstOrDefault(n => n.RECEIPT_ID == receiptId);
                CheckReceiptModel();
                // A receipt that is partly received is rejected unless _isCancelReceipted is set.
                // In that case its receiving is undone later by CancelReceiving.
                if (receiptModel.TOTAL_RECEIVED_QTY > 0 && !_isCancelReceipted)
                {
                    throw new BusinessException($"{receiptIdFieldName}[{receiptId}],已收货不允许取消");
                }
            }
        }

        /// <summary>
        /// 整单取消入库
        /// </summary>
        public void WholeCancelReceipt()
        {
            // Receipts in these two statuses cannot be cancelled. CheckReceiptModel and
            // UpdateReceiptStatusForCancel both read this list.
            noProcessStatus = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed };
            SetReceipts();
            CheckRecipts();
            using (IDbContextTransaction trans = unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The requested ids may be external ids, so they are replaced by internal
                    // RECEIPT_IDs. Every later query filters on RECEIPT_ID.
                    _receiptIds = receipts.Select(n => n.RECEIPT_ID).ToList();

                    _receiptHistories = repo.GetByQuery<receipt_detail_history>(
                        x => _receiptIds.Contains( x.RECEIPT_ID),
                        true);

                    // Receiving is undone first and arrival reverted to New next. CancelReceipt
                    // then sets the final Cancelled status over those changes.
                    CancelReceiving();
                    CancelArrival();
                    CancelReceipt(_receiptIds);
                    
                    // Pending changes are saved before the transaction commits, so they are
                    // written inside it.
                    unitofWork.Commit();
                    trans.Commit();
                }
                catch (Exception)
                {
                    // Pending tracked changes are discarded before the rollback. The original
                    // exception is rethrown, but a failure of the reset or the rollback surfaces
                    // instead.
                    try
                    {
                        unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Cancels the receipts and all their lines (status Cancelled, with the cancelling user and reason
        /// when given) and records the operation; saved by the caller's commit.
        /// </summary>
        private void CancelReceipt(List<string> receiptIds)
        {
            // Tracked receipts are loaded fresh by id instead of reusing the receipts list. All
            // their lines are loaded too, including lines already cancelled.
            var receiptModels = repo.GetByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID), true);
            var receiptDetails = repo.GetByQuery<receipt_detail>(n => receiptIds.Contains(n.RECEIPT_ID), true);
            foreach (var model in receiptModels)
            {
                model.RECEIPT_STATUS_SC = CommonStatus.Cancelled;
                // The cancelling user and reason replace the stored values only when non-empty, so
                // a blank input keeps the old value.
                model.ORDER_CANCELLED_BY = string.IsNullOrEmpty(_cancelUse) ? model.ORDER_CANCELLED_BY : _cancelUse;
                model.ORDER_CANCELLATION_REASON = string.IsNullOrEmpty(_cancelReason) ? model.ORDER_CANCELLATION_REASON : _cancelReason;
                AutoFillModelData(model);
                // One operation record is written for each cancelled receipt.
                _inboundCommond.ReceiptOperation(model.RECEIPT_ID, C.R("VAS_000002"), C.R("BillingService_000085"), C.R("BaseInfoService_000066"), unity, unitofWork);
            }
            foreach (var detail in receiptDetails)
            {
                detail.RECEIPT_STATUS_SC = CommonStatus.Cancelled;
                AutoFillModelData(detail);
            }
        }

        /// <summary>
        /// 取消到货
        /// </summary>
        private void CancelArrival()
        {
            // Only process rows flagged as arrived are considered. The full process list is loaded
            // once and filtered per receipt below.
            var receiptProcess = repo.GetByQuery<receipt_process>(n => _receiptIds.Contains(n.RECEIPT_ID) && n.IS_RECEIPT_ARRIVAL == "Y", true);
            var processes = repo.GetByQuery<receipt_process_list>(n => _receiptIds.Contains(n.RECEIPT_ID), true);
            foreach (receipt_process item in receiptProcess)
            {
                // A receipt is reverted only if it is still in Arrival status. Receipts already
                // moved past arrival are left alone.
                var receiptModel = receipts.FirstOrDefault(n => n.RECEIPT_ID == item.RECEIPT_ID
                && n.RECEIPT_STATUS_SC == ReceiptStatus.Arrival);
                if (receiptModel != null)
                {
                    receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.New;

                    foreach (var receiptDetail in receiptModel.receipt_detail)
                    {
                        // Lines already cancelled keep Cancelled instead of going back to New.
                        if (receiptDetail.RECEIPT_STATUS_SC == CommonStatus.Cancelled)
                        {
                            continue;
                        }
                        receiptDetail.RECEIPT_STATUS_SC = ReceiptStatus.New;
                        AutoFillModelData(receiptDetail);
                    }
                    AutoFillModelData(receiptModel);
                    //待收货
                    receiptModel.receipt_process.RECEIPT_OPERATION_FLOW
                       = CommonMethod.GetOperationFlowStatus(item.RECEIPT_ID, item.RECEIPT_OPERATION_FLOW, processes.Where(n => n.RECEIPT_ID == item.RECEIPT_ID).ToList(), "IN", false);
                    //新增操作记录
                    _inboundCommond.ReceiptOperation(item.RECEIPT_ID, C.R("VAS_000002"), C.R("BillingService_000085"), C.R("InboundInfoService_000120"), unity, unitofWork);

                    // Saves after each reverted receipt. The surrounding transaction still rolls
                    // this back if a later step fails.
                    this.unitofWork.Commit();
                }
            }
        }

        /// <summary>
        /// 检查入库单模型
        /// </summary>
        private void CheckReceiptModel()
        {
            // Null means the id matched no receipt.
            if (receiptModel == null)
            {
                throw new BusinessException($"{receiptIdFieldName}[{receiptId}],数据不存在");
            }
            if (noProcessStatus.Contains(receiptModel.RECEIPT_STATUS_SC))
            {
                throw new BusinessException($"{receiptIdFieldName}[{receiptId}],已取消或已关闭");
            }
        }

        /// <summary>
        /// 设置部分取消收货参数
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        public void SetPartCancelReceiptParam(string receiptId, List<decimal> lineIds)
        {
            this.receiptId = receiptId;
            this._lineIds = lineIds;
        }

        /// <summary>
        /// 检查部分取消入库参数
        /// </summary>
        public void PartCancelReceiptCheckParam()
        {
            // A partial cancel needs at least one line id.
            if (_lineIds == null || !_lineIds.Any())
            {
                throw new BusinessException($"{lineIdFieldName},不能为空");
            }
        }

        /// <summary>
        /// 检查部分取消入库数据
        /// </summary>
        public void PartCancelReceiptCheckData()
        {
            var noProcessLineIds = new List<decimal>();
            // The checks run in order, and only the first failing one is reported.
            if (!processDetails.Any())
            {
                throw new BusinessException($"{receiptIdFieldName}[{receiptId}],{lineIdFieldName}[{string.Join(",", _lineIds)}],数据不存在");
            }
            else if (processDetails.Any(n => noProcessStatus.Contains(n.RECEIPT_STATUS_SC)))
            {
                // The message lists LINE_ID values, even when the caller passed external line ids.
                noProcessLineIds = processDetails.Where(n => noProcessStatus.Contains(n.RECEIPT_STATUS_SC)).Select(n => n.LINE_ID).ToList();
                throw new BusinessException($"入库订单[{receiptId}],行号[{string.Join(",", noProcessLineIds)}],已取消或已关闭");
            }
            else if (!_isCancelReceipted && processDetails.Any(n => n.RECEIVED_QTY > 0))
            {
                noProcessLineIds = processDetails.Where(n => n.RECEIVED_QTY > 0).Select(n => n.LINE_ID).ToList();
                throw new BusinessException($"入库订单[{receiptId}],行号[{string.Join(",", noProcessLineIds)}],已收货不允许取消");
            }
        }

        /// <summary>
        /// 设置待处理的入库数据
        /// </summary>
        private void SetProcessData()
        {
            if (_isExtId)
            {
                // With external ids, all lines of the external receipt are loaded. The selection
                // matches EXTERNAL_LINE_ID, treating a null as 0.
                receiptDetails = repo.GetByQuery<receipt_detail>(n => receiptId == n.EXTERNAL_RECEIPT_ID, true);
                processDetails = receiptDetails.Where(n => _lineIds.Contains(n.EXTERNAL_LINE_ID.GetValueOrDefault())).ToList();
            }
            else
            {
                // All lines of the receipt are kept in receiptDetails, so PartCancelReceipt can
                // see which lines are not being cancelled.
                receiptDetails = repo.GetByQuery<receipt_detail>(n => receiptId == n.RECEIPT_ID, true);
                processDetails = receiptDetails.Where(n => _lineIds.Contains(n.LINE_ID)).ToList();
            }
        }

        /// <summary>
        /// 检查要处理的明细数据
        /// </summary>
        private void CheckProcessDetail()
        {
            // This catches ids that matched no line, before any receipt lookup happens.
            if (processDetails == null || !processDetails.Any())
            {
                throw new BusinessException("无符合条件的明细");
            }
        }

        /// <summary>
        /// 构建部分取消入库订单的参数
        /// </summary>
        private void BuildPartCancelReceiptParam()
        {
            // The matched lines' internal LINE_IDs and RECEIPT_ID replace the caller's values, so
            // later queries use internal keys. receiptId is taken from the first matched line.
            _lineIds = processDetails.Select(n => n.LINE_ID).ToList();
            receiptId = processDetails.First().RECEIPT_ID;
        }

        /// <summary>
        /// 取消收货
        /// </summary>
        private void CancelReceiving()
        {
            // Nothing happens unless receipted cancellation is allowed and history rows exist.
            // Histories are grouped per receipt and receipt line, and each group is prepared and
            // then cancelled on its own.
            if (_isCancelReceipted && _receiptHistories.Any())
            {
                foreach (var item in _receiptHistories.GroupBy(n => new { n.RECEIPT_ID, n.RECEIPT_LINE_ID }))
                {
                    _receivingProc.SetProcessData(item.Key.RECEIPT_ID, item.Key.RECEIPT_LINE_ID, true);
                    _receivingProc.Cancel(item.ToList());
                }
            }
        }

        /// <summary>
        /// 部分取消入库
        /// </summary>
        public void PartCancelReceipt()
        {
            noProcessStatus = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed };
            PartCancelReceiptCheckParam();
            SetProcessData();
            CheckProcessDetail();
            BuildPartCancelReceiptParam();
            // The receipt is looked up by the internal id set in the step above.
            receiptModel = repo.GetByID<receipt>(receiptId);
            CheckReceiptModel();
            PartCancelReceiptCheckData();
            var restDetails = receiptDetails.Where(n => !_lineIds.Contains(n.LINE_ID)).ToList();
            var cancelCurrent = false;
            if (restDetails.Count == 0 || restDetails.All(n => n.RECEIPT_STATUS_SC == CommonStatus.Cancelled))
            {
                cancelCurrent = true;
            }
            using (IDbContextTransaction trans = unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Only history rows for the selected lines are loaded, so receiving is undone
                    // for those lines alone.
                    _receiptHistories = repo.GetByQuery<receipt_detail_history>(
                        n => n.RECEIPT_ID == receiptId && _lineIds.Contains(n.RECEIPT_LINE_ID),
                        true);
                    CancelReceiving();
                    // CancelArrival reads these two fields, so they are narrowed to this single
                    // receipt.
                    _receiptIds = new List<string>() { receiptId };
                    receipts = new List<receipt>() { receiptModel };
                    CancelArrival();
                    if (cancelCurrent)//取消整单
                    {
                        CancelReceipt(_receiptIds);
                    }
                    else//取消明细
                    {
                        // Only the selected lines are cancelled here. The header status is then
                        // derived from the remaining lines.
                        processDetails.ForEach(n => n.RECEIPT_STATUS_SC = CommonStatus.Cancelled);
                        receiptModel.ORDER_CANCELLED_BY = string.IsNullOrEmpty(_cancelUse)?receiptModel.ORDER_CANCELLED_BY: _cancelUse;
                        receiptModel.ORDER_CANCELLATION_REASON = string.IsNullOrEmpty(_cancelReason) ? receiptModel.ORDER_CANCELLATION_REASON : _cancelReason;
                        UpdateReceiptStatusForCancel(restDetails);
                    }
             
                    unitofWork.Commit();
                    trans.Commit();
                }
                catch (Exception)
                {
                    try
                    {
                        unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// 更新入库单状态(取消)
        /// </summary>
        /// <param name="cancelDetails"></param>
        private void UpdateReceiptStatusForCancel(List<receipt_detail> cancelDetails)
        {
            // Remaining lines that are cancelled or closed are ignored. If no active lines remain,
            // nothing changes.
            cancelDetails = cancelDetails.Where(n => !noProcessStatus.Contains(n.RECEIPT_STATUS_SC)).ToList();
            if (cancelDetails.Count > 0)
            {
                if (cancelDetails.All(n => n.RECEIPT_STATUS_SC == ReceiptStatus.Received))//未收货的单据已取消的情况下，都为收货
                {
                    receiptModel.RECEIPT_STATUS_SC = ReceiptStatus.Received;
                    var processesList = repo.GetByQuery<receipt_process_list>(d => d.RECEIPT_ID == receiptId, true);
                    var currentStatus = processesList.First(n => n.EXECUTE_RPSTEP_SC == ReceiptStatus.Received);
                    currentStatus.PROCESS_STATUS = ProcessStatus.Complete;
                    // Begin and end dates are filled with the current time only when missing or
                    // equal to DateTime.MinValue.
                    currentStatus.EXECUTE_B_DATE = (currentStatus.EXECUTE_B_DATE == null || currentStatus.EXECUTE_B_DATE == DateTime.MinValue) ? DateTime.Now : currentStatus.EXECUTE_B_DATE;
                    currentStatus.EXECUTE_E_DATE = (currentStatus.EXECUTE_E_DATE == null || currentStatus.EXECUTE_E_DATE == DateTime.MinValue) ? DateTime.Now : currentStatus.EXECUTE_E_DATE;
                    // The operation flow is recomputed from the updated process list when a
                    // process row exists.
                    var process = repo.GetByID<receipt_process>(receiptId);
                    if (process != null)
                    {
                        process.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptId, process.RECEIPT_OPERATION_FLOW, processesList, "IN", false);
                    }
                    //新增操作记录
                    _inboundCommond.ReceiptOperation(receiptId, C.R("VAS_000002"), C.R("BillingService_000085"), $"{C.R("BaseInfoService_000066")} {C.R("BillingService_000085")}", unity, unitofWork);
                    
                }
            }
        }
        #endregion
    }
}
