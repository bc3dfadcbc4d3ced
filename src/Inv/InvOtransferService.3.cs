/*
 * Undoes the later stages of a transfer order: it deletes the order's billing, cancels allocation
 * by reversing the inventory postings of picks that are still unconfirmed, and voids or resets the
 * order by cancelling confirm and then allocation before rewriting line and order status. All
 * methods work on the order state the partial class holds: _order, _orgStatus, Details,
 * PickDetails, Payables and Receivables, through the shared _repo and _unitofWork. Commits happen
 * at several points inside these flows, so steps already committed stay saved if a later step
 * throws. The guard helpers check existence, order status, billing state and destination
 * inventory; the build and send helpers prepare OMS payloads and event logs.
 */
using SCM.Message.DTO;
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.PermissionService;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWork.WebApp;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Proxy.ApiDataDTO;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.JsonEx;
using Http = Quantum.FrameWorkCore.Http;
using Quantum.FrameWorkCore.Http;
using SCM.WMS7.DTO.Interface.OMS;
using Quantum.FrameWork.WebApp.OpLogs;
using SCM.WMS7.Service.OperationLog;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
namespace SCM.WMS7.Service.Inv
{
    public partial class InvOtransferService : IIInvOtransferService
    {
        /// <summary>
        /// 删除账单
        /// </summary>
        public void DeleteInvoice()
        {
            // Payables are removed only locally: the header, its details and the payable-type
            // invoice status rows whose INVOICE_ID equals a payable id.
            if (Payables.Count > 0)
            {
                var payableIds = Payables.Select(n => n.PAYABLE_ID).ToArray();
                _repo.Delete<billing_payable>(n => payableIds.Contains(n.PAYABLE_ID));
                _repo.Delete<billing_payable_detail>(n => payableIds.Contains(n.PAYABLE_ID));
                _repo.Delete<billing_invoice_status>(n => payableIds.Contains(n.INVOICE_ID) && n.INVOICE_TYPE == SCM.WMS7.DTO.Enum.InvoiceType.Payable);
            }
            if (Receivables.Count > 0)
            {
                // All receivable ids are collected before the loop, so the status reset on an OMS
                // failure covers every receivable of the order, not just the failing one.
                var receivableIds = Receivables.Select(n => n.RECEIVABLE_ID).ToArray();
                foreach (var item in Receivables)
                {
                    // Only receivables flagged as synced to OMS are deleted remotely, with one OMS
                    // call per receivable.
                    if (item.IS_EDI_SYNC_OMS == "Y")
                    {
                        try
                        {
                            var oms = SCMOMSClient.GetInstance();
                            var arr = new BatchArgs { Ids = new string[] { item.RECEIVABLE_ID } };
                            // When the call returns null, neither branch runs; the flag stays "Y"
                            // and the local delete below still happens.
                            BatchResult br = oms.DeleteBillingReceivable(arr);
                            if (br != null)
                            {
                                // A result with Type false counts as a failure, and only the first
                                // such result's message is used.
                                var errorItem = br.Result.FirstOrDefault(f => f.Type == false);
                                if (errorItem != null)
                                {
                                    // Only rows with STATUS above 10 lose their execute date and
                                    // executor, so lower statuses keep their values.
                                    foreach (var invoiceStatus in _repo.GetByQuery<billing_invoice_status>(n => receivableIds.Contains(n.INVOICE_ID) && n.INVOICE_TYPE == SCM.WMS7.DTO.Enum.InvoiceType.Receivable).Where(w => w.STATUS > 10))
                                    {
                                        //执行时间和执行人
                                        invoiceStatus.EXECUTE_DATE = null;
                                        invoiceStatus.EXECUTE_BY = null;
                                        invoiceStatus.AutoFillModelData(_unity, true, true);
                                        _repo.Update(invoiceStatus);
                                    }
                                    // The failure is stored on the receivable (remark and STATUS
                                    // 15) and committed before the throw, so it survives the
                                    // exception.
                                    item.RECEIVABLE_REMARK = errorItem.Message;
                                    item.STATUS = 15;
                                    _repo.Update(item);
                                    _unitofWork.Commit();
                                    _operationLogProcessor.UdfLog(new UdfOperationInfo() { BussnessId = this._order.OTRANSFER_ID, OperationModule = OperationModule.OTRANSFER, Status = OperationStatus.Failure, OperationLog = $"#{"Inbound_000211"}#{errorItem.Message}" });
                                    // This throw is inside the try, so the catch below logs it a
                                    // second time and wraps its text in the outer error message.
                                    throw new Exception(item.RECEIVABLE_ID + "," + string.Format(C.R("Processor_BillingVoucher_000016"), errorItem.Message));
                                }
                                else
                                {

                                    // The flag is cleared and committed per receivable. If a later
                                    // receivable fails, earlier ones stay marked "N" and a retry
                                    // skips their OMS call.
                                    item.IS_EDI_SYNC_OMS = "N";
                                    _repo.Update(item);
                                    _unitofWork.Commit();
                                    _operationLogProcessor.UdfLog(new UdfOperationInfo() { BussnessId = this._order.OTRANSFER_ID, OperationModule = OperationModule.OTRANSFER, OperationLog = $"#{"Inbound_000212"}#" });
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _operationLogProcessor.UdfLog(new UdfOperationInfo() { BussnessId = this._order.OTRANSFER_ID, OperationModule = OperationModule.OTRANSFER, OperationLog = $"#{"Inbound_000213"}#{e.Message}" });
                            throw new Exception(string.Format(C.R("Processor_BillingVoucher_000015"), e.Message));
                        }
                    }
                        
                }
                // Reached only when no OMS call reported a failure or threw; the local receivable,
                // detail and invoice status rows are then deleted together.
                _repo.Delete<billing_receivable>(n => receivableIds.Contains(n.RECEIVABLE_ID));
                _repo.Delete<billing_receivable_detail>(n => receivableIds.Contains(n.RECEIVABLE_ID));
                _repo.Delete<billing_invoice_status>(n => receivableIds.Contains(n.INVOICE_ID) && n.INVOICE_TYPE == SCM.WMS7.DTO.Enum.InvoiceType.Receivable);
            }
            // The order's billing flag is reset and committed in the same unit of work as the
            // deletes.
            _order.IS_BILLING = "N";
            this._unitofWork.Commit();
        }

        /// <summary>
        /// 取消分配: the allocated picks (status New) give their stock back - the TransferAllocate
        /// posting reversed with the quantities negated on a detached copy, as CancelConfirm
        /// reverses the confirm - and are deleted; each line keeps only what is still allocated,
        /// and the order status and log follow as in CancelConfirm.
        /// </summary>
        public void CancelAllocate()
        {
            int allocateStatus = SCM.WMS7.DTO.Enum.InvOtransferStatus.Allocated;
            CheckExist();
            // CheckOrderStatus rejects Closed and Voided orders first, and then any status other
            // than the two allocated ones.
            CheckOrderStatus(new int[] { SCM.WMS7.DTO.Enum.InvOtransferStatus.PartAllocated, allocateStatus });
            var invTransProcessor = _unity.Resolve<SCM.WMS7.Service.Common.InvTransRecord>();
            // Only picks still at status New are reversed; confirmed picks and their stock are
            // left alone.
            var picks = PickDetails.Where(n => n.OTRANSFER_STATUS_SC == SCM.WMS7.DTO.Enum.InvOtransferStatus.New).ToList();
            foreach (var group in picks.GroupBy(n => n.LINE_ID))
            {
                // First throws if a pick's LINE_ID has no matching detail line.
                var detail = Details.First(n => n.LINE_ID == group.Key);
                foreach (var pick in group)
                {
                    // The copy carries the negated quantities, so the tracked pick keeps its
                    // original values until it is deleted below.
                    var pickDetail = Quantum.FrameWorkCore.EFEx.AutoMapperTool.Map<SCM.WMS7.Model.Models.inv_otransfer_opick_detail, SCM.WMS7.Model.Models.inv_otransfer_opick_detail>(pick);
                    pickDetail.OTRANSFER_QTY = pick.OTRANSFER_QTY * -1;
                    pickDetail.TO_OTRANSFER_QTY = pick.TO_OTRANSFER_QTY * -1;
                    // Posting the negated quantity under TransferAllocate gives the stock back; a
                    // pick of 5 is posted as -5.
                    invTransProcessor.ExecuteSpInventory(_unitofWork, pickDetail, "inv_otransfer_opick_detail",
                        "N", SCM.WMS7.DTO.Enum.InvOperationType.TransferAllocate, pickDetail.OTRANSFER_QTY.GetValueOrDefault());
                    // Uses the original positive quantity: allocated 8 minus a pick of 5 leaves 3
                    // on the line.
                    detail.OTRANSFER_ALLOCATED_QTY = detail.OTRANSFER_ALLOCATED_QTY - pick.OTRANSFER_QTY;
                    _repo.Delete(pick);
                }
                // Confirmed quantity takes priority: with confirmed 0 and allocated 3 the line
                // becomes PartAllocated; with both at 0 it returns to New.
                detail.OTRANSFER_STATUS_SC = CommonMethod.GetDecValue(detail.OTRANSFER_CONFIRM_QTY) > 0 ? SCM.WMS7.DTO.Enum.InvOtransferStatus.PartConfirmed
                    : CommonMethod.GetDecValue(detail.OTRANSFER_ALLOCATED_QTY) > 0 ? SCM.WMS7.DTO.Enum.InvOtransferStatus.PartAllocated : SCM.WMS7.DTO.Enum.InvOtransferStatus.New;
                _repo.Update(detail);
                // Each line group is committed separately, so lines already processed stay
                // reversed if a later line fails.
                _unitofWork.Commit();
            }
            // Drops the held pick list, which still includes the picks just deleted.
            _pickDetails = null;
            // The status being cancelled is passed on, and the same value names the step in the
            // log entry below.
            UpdateOrderStatus(allocateStatus);

            // The status code is turned into its display name through the OTransferStatus system
            // codes, falling back to the number as text.
            var statusDic = SCM.WMS7.Service.Common.CommonMethod.GetSysCodeDictonary("OTransferStatus", _unity, null);
            this._operationLogProcessor.UdfLog(new SCM.WMS7.Service.OperationLog.UdfOperationInfo()
            {
                BussnessId = _order.OTRANSFER_ID,
                OperationModule = SCM.WMS7.Service.OperationLog.OperationModule.OTRANSFER,
                OperationLog = "#取消##" + (statusDic.ContainsKey(allocateStatus.ToString()) ? statusDic[allocateStatus.ToString()] : allocateStatus.ToString()) + "#"
            });
            this._unitofWork.Commit();
        }

        /// <summary>
        /// 作废
        /// </summary>
        public void Void()
        {
            var flowStatus = SCM.WMS7.DTO.Enum.InvOtransferStatus.Voided;
            CheckExist();
            // With no statuses passed, only Closed and Voided orders are rejected.
            CheckOrderStatus();

            // _orgStatus is tested rather than the current order status, so the status changes
            // made by CancelConfirm do not affect the allocation check below.
            if (_orgStatus == SCM.WMS7.DTO.Enum.InvOtransferStatus.Confirmed
                || _orgStatus == SCM.WMS7.DTO.Enum.InvOtransferStatus.PartConfirmed)
            {
                CancelConfirm();
            }


            // Only a Confirmed or PartConfirmed order takes the branch above; an allocated order
            // takes this one, and an order at any other status skips both.
            if (_orgStatus == SCM.WMS7.DTO.Enum.InvOtransferStatus.Allocated
                || _orgStatus == SCM.WMS7.DTO.Enum.InvOtransferStatus.PartAllocated)
            {
                CancelAllocate();
            }
            // Every line is set to Voided, whatever its status after the cancellations.
            foreach (var d in Details)
            {
                d.OTRANSFER_STATUS_SC = flowStatus;
                _repo.Update(d);
            }
            _unitofWork.Commit();

            UpdateOrderStatus(flowStatus);
            var dict = CommonMethod.GetSysCodeDictonary("OTransferStatus", _unity);//单据状态
            _operationLogProcessor.UdfLog(new UdfOperationInfo()
            {
                BussnessId = this._order.OTRANSFER_ID,
                OperationModule = OperationModule.OTRANSFER,
                OperationLog = $"#{(dict.ContainsKey(flowStatus.ToString()) ? dict[flowStatus.ToString()] : flowStatus.ToString())}#"
            });
            _unitofWork.Commit();
            // The void is already committed at this point, so an OMS message failure is only
            // logged and does not undo it.
            try
            {
                SendOMSMessage(C.R("Inv_000191"));
            }
            catch(Exception ex)
            {
                LogEx.LogInfo(C.R("Inv_000188") + ex.Message);
            }
        }
        
        /// <summary>
        /// Resets the order to New by the same cancel steps as Void. It checks only that the order
        /// exists, not its status, and sends no OMS message.
        /// </summary>
        public void Reverse()
        {
            var flowStatus = SCM.WMS7.DTO.Enum.InvOtransferStatus.New;
            CheckExist();
            

            if (_orgStatus == SCM.WMS7.DTO.Enum.InvOtransferStatus.Confirmed
                || _orgStatus == SCM.WMS7.DTO.Enum.InvOtransferStatus.PartConfirmed)
            {
                CancelConfirm();
            }


            if (_orgStatus == SCM.WMS7.DTO.Enum.InvOtransferStatus.Allocated
                || _orgStatus == SCM.WMS7.DTO.Enum.InvOtransferStatus.PartAllocated)
            {
                CancelAllocate();
            }

            foreach (var d in Details)
            {
                d.OTRANSFER_STATUS_SC = flowStatus;
                _repo.Update(d);
            }
            _unitofWork.Commit();

            UpdateOrderStatus(flowStatus);
            var dict = CommonMethod.GetSysCodeDictonary("OTransferStatus", _unity);//单据状态
            _operationLogProcessor.UdfLog(new UdfOperationInfo()
            {
                BussnessId = this._order.OTRANSFER_ID,
                OperationModule = OperationModule.OTRANSFER,
                OperationLog = $"#{(dict.ContainsKey(flowStatus.ToString()) ? dict[flowStatus.ToString()] : flowStatus.ToString())}#"
            });
            _unitofWork.Commit();
        }

        /// <summary>
        /// Runs only for orders that came from OMS and have receivables, and queues an event only
        /// for receivables with PAYMENT_MODE "S100".
        /// </summary>
        private void SendOMSMessage(string execName)
        {
            // The session id is read once before the loop and passed into every queued event.
            string userssid = UserContext.GetUserSessionID();
            //如果来自oms，而且创建账单币种是oms传过来的币种传oms结果
            if (this._order.ORDER_FROM_SC == "FromOms" && Receivables.Count > 0)
            {
                //遍历调整账单
                foreach (var item in this.Receivables)
                {
                    if (item.PAYMENT_MODE == "S100")
                        ScopedTask.Run((taskUnity) =>
                        {
                            // The payload is a JSON string array of the OMS and WMS order ids, the
                            // contract charge total, the part of WH_ID after its last dot ("A.B"
                            // gives "B"), the charge object id and name, the operation name and
                            // the user id.
                            MessageTool.SaveEventLog("WMS", C.R("Processor_BillingVoucher_000018"), new string[]
                    {
                        _order.OMS_TRANSFER_ID, C.R("Processor_BillingVoucher_000025"),
                        this._order.OTRANSFER_ID, $"{item.TOTAL_CONTRACT_CHARGE}",
                        this._order.WH_ID.Split('.').LastOrDefault(), item.CHARGE_OBJECT_ID,item.CHARGE_OBJECT_NAME,
                        execName,
                        _user.UserID
                    }.JsonSerializer(), _user, userssid, wh: _whModel);
                        });
                }
            }
        }
        /// <summary>
        /// Builds one argument object per detail line, with quantities for both the source and the
        /// target owner and SKU.
        /// </summary>
        private List<OTransferDetailArgs> BuildMessageArgs(List<InvSumByOwnerSku> invList, List<InvSumByOwnerSku> ToinvList)
        {
            List<OTransferDetailArgs> retValue = new List<OTransferDetailArgs>();
            foreach (var item in this.Details)
            {
                OTransferDetailArgs args = new OTransferDetailArgs();
                // A null OMS line id or quantity becomes 0 in the message.
                args.LineId = item.OMS_TRANSFER_LINE_ID ?? 0;
                args.OwnerId = item.OWNER_ID;
                args.SkuOwnerId = item.SKU_OWNER_ID;
                args.SkuId = item.SKU_ID;
                args.OtransferQty = item.OTRANSFER_QTY ?? 0;
                args.ToOwnerId = item.TO_OWNER_ID;
                args.ToSkuOwnerId = item.TO_SKU_OWNER_ID;
                args.ToSkuId = item.TO_SKU_ID;
                args.ToOtransferQty = item.TO_OTRANSFER_QTY ?? 0;
                // Stock is matched on owner and SKU, and only the first match is used; with no
                // match the inventory fields keep their defaults.
                var itemFromInv = invList.FirstOrDefault(f => f.OWNER_ID == item.OWNER_ID && f.SKU_ID == item.SKU_ID);
                if (itemFromInv != null)
                {
                    args.InvQty = itemFromInv.INV_QTY;
                    args.AvailableQty = itemFromInv.AVAILABLE_QTY;
                    args.UnAvailableQty = itemFromInv.UNAVAILABLE_QTY;
                }
                // The target side is matched on TO_OWNER_ID and TO_SKU_ID against the second list.
                var itemToInv = ToinvList.FirstOrDefault(f => f.OWNER_ID == item.TO_OWNER_ID && f.SKU_ID == item.TO_SKU_ID);
                if (itemToInv != null)
                {
                    args.ToInvQty = itemToInv.INV_QTY;
                    args.ToAvailableQty = itemToInv.AVAILABLE_QTY;
                    args.ToUnAvailableQty = itemToInv.UNAVAILABLE_QTY;
                }

                retValue.Add(args);
            }
            return retValue;
        }


        /// <summary>
        /// Must run before any step that reads _order; a missing order raises a BusinessException.
        /// </summary>
        protected void CheckExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }
        /// <summary>
        /// Passes the order id and the target status to the shared inventory helper, which does the
        /// check.
        /// </summary>
        private void CheckFlow(int flowStatus, bool IsForward = false)
        {
            _invcommonMethod.CheckInvOTransferStatus(_unity, _order.OTRANSFER_ID, flowStatus, IsForward);
        }
        /// <summary>
        /// Closed and Voided orders are always rejected. When statuses are passed, the order must
        /// be at one of them, and the error names the allowed statuses.
        /// </summary>
        public void CheckOrderStatus(params int[] status)
        {
            //检查是否已完成
            if (_order.OTRANSFER_STATUS_SC.Equals(SCM.WMS7.DTO.Enum.InvOtransferStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("Inv_000136"), _sysCode.GetDetailName(SCM.WMS7.DTO.Enum.CommonStatus.Closed.ToString())));
            }

            //检查是否已取消
            if (_order.OTRANSFER_STATUS_SC.Equals(SCM.WMS7.DTO.Enum.InvOtransferStatus.Voided))
            {
                throw new BusinessException(string.Format(C.R("Inv_000136"), _sysCode.GetDetailName(SCM.WMS7.DTO.Enum.InvOtransferStatus.Voided.ToString())));
            }

            //检查单据状态
            if (status.Length > 0 && !status.Contains(_order.OTRANSFER_STATUS_SC))
            {
                throw new BusinessException(string.Format(C.R("Inv_000140"), string.Join(",", status.Select(n => _sysCode.GetDetailName(n.ToString())))));
            }
        }

        /// <summary>
        /// Blocks an action while any payable or receivable has moved past New, unless its payment
        /// mode is "S100"; payables are checked first.
        /// </summary>
        private void CheckBilling()
        {
            if (this.Payables.Count > 0)
            {
                var payable = this.Payables.FirstOrDefault(n => n.STATUS != SCM.WMS7.DTO.Enum.CommonStatus.New && n.PAYMENT_MODE != "S100");
                if (payable != null)
                {
                    throw new BusinessException(C.R(string.Format(C.R("Inv_000192"), payable.PAYABLE_ID)));
                }
            }
            if (Receivables.Count > 0)
            {
                var receivable = Receivables.FirstOrDefault(n => n.STATUS != SCM.WMS7.DTO.Enum.CommonStatus.New && n.PAYMENT_MODE != "S100");

                if (receivable != null)
                {
                    throw new BusinessException(C.R(string.Format(C.R("Inv_000193"), receivable.RECEIVABLE_ID)));
                }
            }
        }

        /// <summary>
        /// 用于批量作废检查
        /// </summary>
        /// <returns></returns>
        private bool CostCheckBilling(ref billing_receivable refrecmodel, ref billing_payable refpaymodel)
        {
            // Starts false and is set true by either billing side; neither side ever sets it back
            // to false.
            bool retervalue = false;
            if (this.Payables.Count > 0)
            {
                //获取大于待确认的账单
                var newPayables = this.Payables.Where(n => n.STATUS >= 20).ToList();
                // ToList never returns null, so only Any decides this branch.
                if (newPayables != null && newPayables.Any())
                {
                    //有，而且提交结算，未扣费，之前是自动化审核通过
                    var notchargepay = newPayables.FirstOrDefault(f => f.PAYMENT_MODE == "10");
                    // Modes are checked in the order "10", "30", "S100", so a "10" or "30" bill at
                    // status 20 or more throws even when an "S100" bill is also present.
                    if (notchargepay != null)
                        throw new BusinessException(C.R(string.Format(C.R("Inbound_000209"), notchargepay.PAYABLE_ID)));
                    //其他费用
                    notchargepay = newPayables.FirstOrDefault(f => f.PAYMENT_MODE == "30");
                    if (notchargepay != null)
                        throw new BusinessException(C.R(string.Format(C.R("Inbound_000209"), notchargepay.PAYABLE_ID)));

                    notchargepay = newPayables.FirstOrDefault(f => f.PAYMENT_MODE == "S100");
                    if (notchargepay != null)
                    {
                        retervalue = true;
                        refpaymodel = notchargepay;//不收费，但要调用OMS点击账单恢复接口
                    }
                }
                else
                {
                    // With no payable at status 20 or above, the result is true; if such payables
                    // exist but none has mode 10, 30 or S100, it stays as it was.
                    retervalue = true;//付款中没有状态信息，充许删除
                }
            }
            // Same rules for receivables. Example: no payables and one receivable at status 20
            // with mode "S100" sets refrecmodel to it and returns true.
            if (this.Receivables.Count > 0)
            {
                //获取大于待确认的账单
                var newReceivables = this.Receivables.Where(n => n.STATUS >= 20).ToList();
                if (newReceivables != null && newReceivables.Any())
                {
                    //有，而且提交结算，未扣费，之前是自动化审核通过
                    var notchargepay = newReceivables.FirstOrDefault(f => f.PAYMENT_MODE == "10");
                    if (notchargepay != null)
                        throw new BusinessException(C.R(string.Format(C.R("Inbound_000210"), notchargepay.RECEIVABLE_ID)));
                    //其他费用
                    notchargepay = newReceivables.FirstOrDefault(f => f.PAYMENT_MODE == "30");
                    if (notchargepay != null)
                        throw new BusinessException(C.R(string.Format(C.R("Inbound_000210"), notchargepay.RECEIVABLE_ID)));
                    notchargepay = newReceivables.FirstOrDefault(f => f.PAYMENT_MODE == "S100");
                    if (notchargepay != null)
                    {
                        retervalue = true;
                        refrecmodel = notchargepay;//不收费，但要调用OMS点击账单恢复接口
                    }
                }
                else
                {
                    retervalue = true;//没有状态信息，充许删除
                }

            }
            return retervalue;
        }

        /// <summary>
        /// 第三方出库库存调整检查
        /// </summary>
        private void CheckInventoryNoChange()
        {
            // Destination locations are loaded once, in one query, for all picks.
            var locids = PickDetails.Select(s => s.TO_LOC).Distinct().ToList();
            var locs = _repo.GetByQuery<location>(q => locids.Contains(q.LOC));
            foreach (var pick in PickDetails)
            {
                // Only confirmed picks are checked, since only they placed stock at the
                // destination.
                if (pick.OTRANSFER_STATUS_SC == SCM.WMS7.DTO.Enum.InvOtransferStatus.Confirmed)
                {
                    var lpnid = pick.TO_LPN_ID;
                    var docloc = locs.FirstOrDefault(f => f.LOC == pick.TO_LOC);
                    //如果储位是无id，设置lpnid等于 N/A
                    if (docloc != null && docloc.IS_LOSE_ID == "Y")
                    {
                        // A location flagged IS_LOSE_ID "Y" keeps no LPN, so its stock is looked
                        // up under "N/A".
                        lpnid = "N/A";
                    }
                    var inv = _repo.Get<vinventory>(n => n.LOT == pick.TO_LOT && n.LOC == pick.TO_LOC && n.LPN_ID == lpnid && n.CASE_ID == pick.TO_CASE_ID);
                    // Passes when available quantity is at least the transferred quantity;
                    // available 3 against 5 throws. If either value is null, the lifted comparison
                    // is false and the pick passes.
                    if (inv != null && !(inv.AVAILABLE_QTY < pick.TO_OTRANSFER_QTY))
                    {
                        continue;
                    }
                    throw new BusinessException(C.R("Inv_000143"));
                }
            }
        }
    }
}
