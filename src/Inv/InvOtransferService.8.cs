/*
 * Handles the billing side of an owner transfer order: building and recording its charges during
 * the cost check, running allocation, cost check and confirmation in one call, and revoking
 * invoices on billed orders. The instance methods all work on the order held in _order, read and
 * saved through _repo and _unitofWork, with collaborators resolved from _unity. CostCheck expects
 * the order to be in Allocated status, so AllocateToConfirm runs Allocate first and Confirm last.
 * RevokerBillingInvoice does not use _order; it loads its own orders by ID and handles each one in
 * a separate transaction.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.DynamicSearch;
using Quantum.Framework;
using Quantum.Framework.Common;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp.Common;
using Quantum.Framework.WebApp.ViewModelConverter;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.Helper.Extensions;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.CommonMethod;
using Quantum.FrameWorkCore.WebUI.Controllers;
using Quantum.FrameWorkCore.WebUI.StaticMethod;
using Quantum.FrameWorkCore.WebUI.Web.Report;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.Configration;
using SCM.Contract.Log.Service;
using SCM.Contract.WebWork.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.Dao;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.DTO.Dapper;
using SCM.WMS7.DTO.Dapper.DTO;
using SCM.WMS7.DTO.Dapper.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Pda;
using SCM.WMS7.DTO.Processor;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryPlan;
using SCM.WMS7.Model.Biz;
using SCM.WMS7.Model.Kernel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Processor;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Master;
using SCM.WMS7.Service.OperationLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvOtransferService : IIInvOtransferService
    {
        /// <summary>
        ///     数量按包装转换
        /// </summary>
        /// <param name="detailModel"></param>
        private void ModifyQtyByPack(inv_otransfer_detail detailModel)
        {
            // Only a pack factor of exactly 1 changes anything; any other factor leaves both
            // quantities as they are. For example, with factor 1 and 12 allocated, the transfer
            // quantity and the target transfer quantity both become 12.
            if (detailModel.PACK_FACTOR == 1)
            {
                detailModel.OTRANSFER_QTY = detailModel.OTRANSFER_ALLOCATED_QTY;
                detailModel.TO_OTRANSFER_QTY = detailModel.OTRANSFER_ALLOCATED_QTY;
            }
        }

        /// <summary>
        ///     正式成本核查
        /// </summary>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public SyncResult CostCheck()
        {
            // These services and the warehouse configuration are resolved before any check runs,
            // so the early return below still resolves them.
            var logService = _unity.Resolve<InvTransRecord>();
            var funcService = _unity.Resolve<InvFunction>();
            var whConfig = _unity.Resolve<WHConfigQueryDTO>();
            var billingService = _unity.Resolve<BillingService>();
            var actionStatus = InvOtransferStatus.CostCheck;


            // A failed existence, status or flow check returns "N" with the exception message
            // before any transaction is opened, and no failure is written to the operation log.
            try
            {
                CheckExist();
                CheckOrderStatus(InvOtransferStatus.Allocated);
                CheckFlow(actionStatus);
            }
            catch (Exception ex)
            {
                return new SyncResult {IS_OK = "N", ERROR_MSG = ex.Message};
            }

            var logined = UserContext.GetLoginUser();
            var sessionID = UserContext.GetUserSessionID();
            var payMethods = CommonMethod.GetSysCodeDictonary("OTransferStatus", _unity);
            var paymethodprov = ConvertValueRegister.ResolveConvertValue<IPrivateSysCodeConvert>();
            var payMethodConvert = paymethodprov.GetConvertDictionary("PayMethod");
            var deducted = false;
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // The Allocated status is checked again inside the transaction, so the status
                    // change to CostCheck further down only ever starts from Allocated.
                    if (_order.OTRANSFER_STATUS_SC != InvOtransferStatus.Allocated)
                        throw new BusinessException(string.Format(C.R("Inv_000140"),C.R("Processor_000001")));//只有已分配状态才能操作
                    var otransferid = _order.OTRANSFER_ID;
                    var statusRecord = _repo.GetByQuery<inv_otransfer_status>(s => s.ORDER_ID == otransferid);
                    // The order's status records must already contain a CostCheck step; its begin
                    // and end dates are stamped once the charges are saved.
                    var status = statusRecord.FirstOrDefault(f => f.STATUS == InvOtransferStatus.CostCheck);
                    if (status == null)
                        throw new BusinessException(C.R("Inv_000196"));
                    //扣费处理
                    var otransferEditModel = _order.Map<inv_otransfer, InvOtransferEditDTO>();
                    // The owner rows for all six owner-related IDs are loaded in one untracked
                    // query. Names are then looked up in this list for the charge object and for
                    // the deduction message, and the rows are never saved back.
                    var ownerids = new[]
                    {
                        _order.OWNER_ID, _order.TO_OWNER_ID, _order.SKU_OWNER_ID, _order.TO_SKU_OWNER_ID,
                        _order.CHARGE_OBJECT_ID, _order.RATE_OBJECT_ID
                    };
                    var owners = _unitofWork.DataContext.owners.AsNoTracking()
                        .Where(w => ownerids.Contains(w.OWNER_ID)).ToList();
                    var billingPara = new BillingChargeParameters();

                    billingPara.IsVoucherPersistence = false;//取消分配不需要,待审核通过后再返回
                    var chargeObjectName = "";
                    // The charge object ID is built from a mapped copy of the order, and its name,
                    // if the owner list has it, goes into the price method parameters. An unknown
                    // ID leaves the name empty.
                    var billingChargeObjectID = billingService.BuiltBillingChargeObjectID(otransferEditModel);
                    var billObj = owners.FirstOrDefault(f => f.OWNER_ID == billingChargeObjectID);
                    if (billObj != null)
                    {
                        chargeObjectName = billObj.OWNER_NAME;
                    }
                    var rateObjID = billingService.BuiltMarchRantChargeObjectID(otransferEditModel);

                    // Charges are built only for an order that is not billed yet. For an order
                    // whose IS_BILLING is already "Y", the else branch throws, and the catch rolls
                    // back and logs a failed cost check.
                    if (_order.IS_BILLING != "Y")
                    {

                        var priceMethodPara = new PriceMethodPara()
                        {
                            PrimaryName = "OTRANSFER_ID",
                            PrimaryValue = otransferid,
                            TypeSC = BillObjectType.Owner,
                            isSaveKeyValue = true,
                            saveField = "_UDF10",
                            ObjectId = billingChargeObjectID,
                            ObjectName = chargeObjectName
                        };

                        var rateContractType = new RateContractType()
                        {
                            BusinessType = BillBusinessType.Otransfer,
                            TypeSC = BillObjectType.Owner,
                            ObjectId = rateObjID
                        };

                        billingPara.IsSearchCheck = false;
                        // BuildBillCharge fills billingPara as it runs. Its OutReceivableId,
                        // PaymentMode, ReceivableType and the receivable or payable info are read
                        // from it below, while the return value reInfo is used only for logging
                        // when no bill comes out.
                        var reInfo = billingService.BuildBillCharge(_unity, rateContractType, priceMethodPara, _order,
                            _order.EXTERNAL_OTRANSFER_ID, _order.SERVICE_TYPE, billingPara, whConfig);
                        // A non-empty OutReceivableId is the sign that a bill was built. Only then
                        // is the order marked billed and processing goes on. Otherwise the else
                        // branch logs reInfo and throws.
                        if (!string.IsNullOrEmpty(billingPara.OutReceivableId))
                        {
                            _order.IS_BILLING = "Y";
                            _operationLogProcessor.Log(new OperationInfo()
                            {
                                BussnessId = _order.OTRANSFER_ID,
                                OperationModule = OperationModule.OTRANSFER,
                                Operation = Operation.CostCheck,
                            });

                            //=========================================
                            //货主余额处理
                            if (billingPara.PaymentMode == "S100")//余额扣款
                            {
                                // The owner whose balance is charged is the charge object. If that
                                // is empty, BILLING_OWNER "10" picks OWNER_ID, and any other
                                // value, including null, picks TO_OWNER_ID.
                                var ownerid = _order.CHARGE_OBJECT_ID;
                                if (string.IsNullOrEmpty(ownerid))
                                {
                                    ownerid = "10" == _order.BILLING_OWNER ? _order.OWNER_ID : _order.TO_OWNER_ID;
                                }
                                // OTR_UDF8 = "Y" marks that the balance deduction already
                                // succeeded. It guards against a second deduction if the cost
                                // check runs again after a later step failed. The flag is set on
                                // _order, and it is also saved on its own after a rollback.
                                if (_order.OTR_UDF8 != "Y")
                                {
                                    // The deduction goes out as an event whose payload is a JSON
                                    // array of strings. The charge in it is the sum of
                                    // RECEIVABLE_CHARGE over the receivable details. For example,
                                    // details of 30 and 12.5 send "42.5".
                                    var result = SCMMessageClinet.GetInstance().ExcuteEvent("",
                                         C.R("Processor_BillingVoucher_000018"),
                                        logined.TTID,
                                        JsonConvert.JsonSerializer(new[]
                                            {
                                                _order.OMS_TRANSFER_ID,//1
                                                C.R("Processor_BillingVoucher_000025"),
                                                _order.OTRANSFER_ID,// 3
                                                billingPara.ReceivableInfo.Details
                                                .Sum(s => s.RECEIVABLE_CHARGE)
                                                .ToString(),
                                                whConfig.WH_ID,
                                                ownerid,
                                                owners.FirstOrDefault(f => f.OWNER_ID == ownerid).OWNER_NAME,
                                                "扣款",
                                                logined.UserID
                                            }
                                        , false)
                                    );
                                    // A null result neither sets the deduction flag nor fails the
                                    // check, so processing goes on without a deduction record.
                                    if (result != null)
                                    {
                                        if (result.Flag == false)
                                        {
                                            // The failed deduction is logged with IsCommit = true
                                            // before throwing, and the throw sends control to the
                                            // catch, which rolls back the transaction.
                                            _operationLogProcessor.Log(new OperationInfo()
                                            {
                                                BussnessId = _order.OTRANSFER_ID,
                                                OperationModule = OperationModule.OTRANSFER,
                                                Status = OperationStatus.Failure,
                                                IsCommit = true,
                                                Operation = Operation.Deduction,
                                            });
                                            throw new BusinessException(string.Format(C.R("Processor_BillingVoucher_000022"), result.Msg));
                                        }
                                        else
                                        {
                                            _order.OTR_UDF8 = "Y";
                                            // The deducted flag tells the catch block to write
                                            // OTR_UDF8 again after the rollback has undone this
                                            // in-memory change.
                                            deducted = true;
                                        _operationLogProcessor.Log(new OperationInfo()
                                        {
                                            BussnessId = _order.OTRANSFER_ID,
                                            OperationModule = OperationModule.OTRANSFER,
                                            Operation = Operation.Deduction,
                                });
                                        }
                                    }
                                }
                            }

                            int paymentResult;
                            // Payment modes "10", "30" and "S100" stamp the invoice status steps
                            // and save the bill rows. For any other mode, none of these rows is
                            // added here.
                            if (billingPara.PaymentMode == "10" ||
                                billingPara.PaymentMode == "30"
                              || billingPara.PaymentMode == "S100")
                            {
                                paymentResult = 10;
                                // The steps are taken in SEQ_NO order and limited to STATUS 30 or
                                // lower. paymentResult ends as the status of the last step stamped
                                // in that order, or stays 10 if no step is stamped.
                                var statusSteps = billingPara.ReceivableInfo.Status.OrderBy(o => o.SEQ_NO).Where(s => s.STATUS <= 30).ToList();
                                if (statusSteps != null && statusSteps.Count > 0)
                                {
                                    foreach (var item in statusSteps)
                                    {
                                        // Each loop pass skips STATUS 15, skips 20 and 30 for mode
                                        // "30", and skips steps whose EXECUTE_DATE is already set.
                                        // Example with unexecuted steps 10, 15, 20 and 30: mode
                                        // "10" stamps 10, 20 and 30, giving 30, while mode "30"
                                        // stamps only 10, giving 10.
                                        if (item.STATUS == 15)
                                            continue;

                                        if (billingPara.PaymentMode == "30" && (item.STATUS == 30 || item.STATUS == 20))
                                            continue;

                                        if (item.EXECUTE_DATE != null && item.EXECUTE_DATE != default(DateTime))
                                            continue;

                                        item.EXECUTE_DATE = DateTime.Now;
                                        item.EXECUTE_BY = logined.UserID;
                                        paymentResult = item.STATUS;
                                    }
                                }

                                // The header gets paymentResult as its status. The header, details
                                // and status rows are then auto-filled and added as a receivable,
                                // or as a payable for the other receivable type.
                                if (billingPara.ReceivableType == ReceivableType.Receivable)
                                {
                                    billingPara.ReceivableInfo.Receivable.STATUS = paymentResult;
                                    billingPara.ReceivableInfo.Receivable.UPDATED_DATE = DateTime.Now;
                                    billingPara.ReceivableInfo.Receivable.UPDATED_BY = logined.UserID;
                                    CommonMethod.AutoFillModelData(billingPara.ReceivableInfo.Receivable, _unity, true, true);
                                    foreach (var item in billingPara.ReceivableInfo.Details)
                                    {
                                        CommonMethod.AutoFillModelData(item, _unity, true, true);
                                    }

                                    foreach (var item in billingPara.ReceivableInfo.Status)
                                    {
                                        CommonMethod.AutoFillModelData(item, _unity, true, true);
                                    }

                                    _unitofWork.DataContext.billing_receivable.Add(billingPara.ReceivableInfo.Receivable);
                                    _unitofWork.DataContext.billing_receivable_detail.AddRange(
                                        billingPara.ReceivableInfo.Details);
                                    _unitofWork.DataContext.billing_invoice_status.AddRange(
                                        billingPara.ReceivableInfo.Status);
                                }
                                else
                                {
                                    billingPara.PayableInfo.Payable.STATUS = paymentResult;
                                    billingPara.PayableInfo.Payable.UPDATED_DATE = DateTime.Now;
                                    billingPara.PayableInfo.Payable.UPDATED_BY = logined.UserID;
                                    CommonMethod.AutoFillModelData(billingPara.PayableInfo.Payable, _unity, true, true);
                                    foreach (var item in billingPara.PayableInfo.Details)
                                    {
                                        CommonMethod.AutoFillModelData(item, _unity, true, true);
                                    }

                                    foreach (var item in billingPara.PayableInfo.Status)
                                    {
                                        CommonMethod.AutoFillModelData(item, _unity, true, true);
                                    }

                                    _unitofWork.DataContext.billing_payable.Add(billingPara.PayableInfo.Payable);
                                    _unitofWork.DataContext.billing_payable_detail.AddRange(
                                        billingPara.PayableInfo.Details);
                                    _unitofWork.DataContext.billing_invoice_status.AddRange(
                                        billingPara.PayableInfo.Status);
                                }
                            }

                            // The bill rows are saved before the order's status change. Both saves
                            // go through the same DataContext on which tran was opened, so neither
                            // is final until tran.Commit.
                            _unitofWork.Commit(true);
                            //出库单状态变更
                            status.EXECUTE_B_DATE = status.EXECUTE_B_DATE ?? DateTime.Now;
                            status.EXECUTE_E_DATE = DateTime.Now;
                            _order.OTRANSFER_STATUS_SC = InvOtransferStatus.CostCheck; //成本核查通过
                    // The operation flow is recalculated from the status records loaded at the
                    // start of the transaction.
                    _order.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(otransferid, _order.INV_OTRANSFER_OPERATION_FLOW, statusRecord, "INVOTRANSFER", false);
                    _repo.Update(_order);
                            _operationLogProcessor.Log(new OperationInfo()
                            {
                                BussnessId = _order.OTRANSFER_ID,
                                OperationModule = OperationModule.OTRANSFER,
                                Operation = Operation.CostCheck
                            });
                            _unitofWork.Commit(true);
                            // Auto-audit runs after the order has been saved. Any exception from
                            // confirming the receivable or payable is only logged, so the cost
                            // check still commits and returns "Y".
                            if (billingPara != null && billingPara.IsAutoAuditCredence)
                            {
                                if (billingPara.ReceivableType == ReceivableType.Receivable)
                                {
                                    var receivableService = new ReceivableService(_unity);
                                    try
                                    {
                                        // The bill is reloaded so that the confirming service
                                        // starts from its saved state rather than the in-memory
                                        // one.
                                        _repo.Reload(billingPara.ReceivableInfo.Receivable);
                                        receivableService.Init(billingPara.ReceivableInfo.Receivable);
                                        receivableService.Confirm();
                                    }
                                    catch (Exception e)
                                    {
                                        LogEx.LogInfo($"{C.R("Inv_000199")}{e.Message}");
                                    }
                                }
                                else if (billingPara.ReceivableType == ReceivableType.Payable)
                                {
                                    var payableService = new PayableService(_unity);
                                    try
                                    {
                                        _repo.Reload(billingPara.PayableInfo.Payable);
                                        payableService.Init(billingPara.PayableInfo.Payable);
                                        payableService.Confirm();
                                    }
                                    catch (Exception e)
                                    {
                                        LogEx.LogInfo($"{C.R("Inv_000199")}{e.Message}");
                                    }
                                }
                            }
                            tran.Commit();
                        }
                        else
                        {
                            LogEx.LogInfo($"{C.R("Inv_000200")}{reInfo}");
                            throw new BusinessException(C.R("Inv_000201"));
                        }
                    }
                    else
                    {
                        throw new BusinessException(C.R("Inv_000202"));
                    }

                }
                catch (Exception ex)
                {
                    // A failed rollback is only logged at debug level, so the failure result below
                    // is still returned.
                    try
                    {
                        tran.Rollback();
                    }
                    catch (Exception ec)
                    {
                        LogEx.LogDebug(ec.Message);
                    }

                    // The remote deduction is not reversed by the rollback, so its flag is kept.
                    if (deducted)
                    {
                        try
                        {
                            // After the rollback the order is reloaded, and only the deduction
                            // flag is set on it and saved. The rest of the cost check stays
                            // undone.
                            _repo.Reload(_order);
                            _order.OTR_UDF8 = "Y";
                            _repo.Update(_order);
                            _unitofWork.Commit(true);
                        }
                        catch (Exception ef)
                        {
                            LogEx.LogDebug(ef.Message);
                        }
                    }

                    // Every failure inside the transaction, including the throws for an already
                    // billed order or a missing bill, is logged as a failed cost check with
                    // IsCommit = true before "N" is returned.
                    _operationLogProcessor.Log(new OperationInfo()
                    {
                        BussnessId = _order.OTRANSFER_ID,
                        Status = OperationStatus.Failure,
                        IsCommit = true,
                        OperationModule = OperationModule.OTRANSFER,
                        Operation = Operation.CostCheck,
                    });
                    return new SyncResult {IS_OK = "N", ERROR_MSG = ex.Message};
                }
            }

            return new SyncResult {IS_OK = "Y"};
        }


        /// <summary>
        ///  库存占用到成本核查
        /// </summary>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public SyncResult AllocateToConfirm()
        {
            // Allocation must succeed before anything else runs, and its failing result is
            // returned unchanged.
            var allocateResult = Allocate();
            if (allocateResult.IS_OK == "N")
                return allocateResult;

            // CostCheck runs in between only when the order's status records contain a step with
            // STATUS 22. Otherwise the flow goes straight from allocation to confirmation.
            var sr = _repo.GetByQuery<inv_otransfer_status>(q => q.ORDER_ID == _order.OTRANSFER_ID && q.STATUS == 22).FirstOrDefault();
            if (sr != null)
            {
                allocateResult = CostCheck();
                if (allocateResult.IS_OK == "N")
                    return allocateResult;
            }

            // Confirm returns a list of results, and the first one with "N" is returned. An empty
            // list or one with no failures gives "Y".
            var confirmResults = Confirm();
            var failResult = confirmResults.FirstOrDefault(f => f.IS_OK == "N");
            if (failResult != null)
                return failResult;
            return new SyncResult {IS_OK = "Y"};
        }

        /// <summary>
        /// 撤销开票: for each billed owner transfer (IS_BILLING = Y) its invoice is deleted and the
        /// order marked unbilled, each in its own transaction (as InvTransferService does for
        /// transfers); one result per order found.
        /// </summary>
        public List<SyncResult> RevokerBillingInvoice(List<string> otransferIds)
        {
            List<SyncResult> result = new List<SyncResult>();
            // Only the orders found are processed, so IDs that do not exist yield no result. The
            // list can therefore be shorter than the input, and each failure carries its order in
            // DATA so it can be identified.
            var otransfers = _repo.GetByQuery<inv_otransfer>(n => otransferIds.Contains(n.OTRANSFER_ID));
            var billingService = _unity.Resolve<BillingService>();
            foreach (var otransfer in otransfers)
            {
                // Each order has its own transaction, so a failure rolls back only that order,
                // while orders handled before it stay committed.
                var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // An order that is not billed throws here before its invoice is touched. The
                    // catch rolls back and adds an "N" result for it.
                    CheckSyncBillingOTransfer(otransfer);
                    billingService.DeleteBillingInvoice(otransfer.OTRANSFER_ID, BillBusinessType.Otransfer);
                    // The change to IS_BILLING is saved by the unit-of-work commit below, inside
                    // this order's transaction.
                    otransfer.IS_BILLING = "N";
                    _operationLogProcessor.Log(new OperationInfo
                    {
                        BussnessId = otransfer.OTRANSFER_ID,
                        OperationModule = OperationModule.OTRANSFER,
                        Operation = OperationLog.Operation.CancelInvoice
                    });
                    _unitofWork.Commit(true);
                    dbTransaction.Commit();
                    result.Add(new SyncResult { IS_OK = "Y" });
                    // The message about the deleted invoice is sent only after the transaction has
                    // committed and the "Y" result has been added.
                    billingService.SendMessageForDeleteBillingInvoice();
                }
                catch (Exception e)
                {
                    dbTransaction.Rollback();
                    result.Add(new SyncResult { IS_OK = "N", ERROR_MSG = e.Message, DATA = otransfer });
                }
                finally
                {
                    // The transaction is disposed in finally, so it is released after a commit and
                    // after a rollback alike.
                    dbTransaction.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        ///     成本核查后检查账单是否允许取消
        /// </summary>
        private void CheckSyncBillingOTransfer(inv_otransfer otransfer)
        {
            // Any value other than "Y", including null or "N", counts as not billed and stops the
            // revoke for this order.
            if ("Y" != otransfer.IS_BILLING)
            {
                throw new BusinessException(string.Format(C.R("Inv_000204"), otransfer.OTRANSFER_ID));
            }
        }
    }
}
