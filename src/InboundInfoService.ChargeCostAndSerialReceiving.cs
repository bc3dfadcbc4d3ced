/*
 * Holds two parts of the inbound service: recording an inbound receipt's charge against its
 * receivable or payable bill, and receiving goods by serial number. SaveChargeCost loads a billed
 * receipt. For payment mode "S100" it first sends a charge event and, if that event reports
 * failure, deletes the bill. Otherwise it stamps the bill's open status steps, appends extra cost
 * lines and commits everything through one unit of work. SaveSerialDetailAndReceiving resolves the
 * LPN, SKU and pending serial history rows, copies the lot attributes onto them and hands them to
 * ReceiptSerialService. That service finishes the receiving.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Sequences;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ConvertEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.ConmonDTO;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Message.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.BillingQuery;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Report.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Billing.BillingManage.BillingInvoice;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 储位中 的费用计入接口
        /// </summary>
        public string SaveChargeCost(string receiptid, CostInfoEditDTO costDto, List<CostInfoQueryDTO> extraCosts, WHConfigQueryDTO wh=null)
        {
            // Every exception, including the business errors thrown below, is caught at the end
            // and returned as the message text, so callers must check the returned string rather
            // than catch.
            try
            {
                // Collects per-receipt outcomes; only an "N" entry turns into the error thrown
                // after the commit.
                List<SyncResult> syncs = new List<SyncResult>();
                Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
                // wh is passed by reference, so the container call can replace it, and the
                // resulting wh is the one used later for the operation log entries.
                IWmsWorkContext uow = UnityTool.GetUnityContainer(ref wh);
                CrudRepositoryBase baseRepository = uow.Resolve<CrudRepositoryBase>();
                ReceiptService _ReceiptService = uow.Resolve<ReceiptService>();
                DTO_LOGIN_USER_INFO loginuserinfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                // This unit of work is committed once, after all the repository changes below, so
                // the receipt, bill, status and detail changes are persisted together.
                UnitOfWork<scmwmsContext> unitOfWork = uow.Resolve<UnitOfWork<scmwmsContext>>();

                // Only a receipt already flagged IS_BILLING = "Y" qualifies; any other id ends in
                // the business exception in the else branch.
                receipt receipt = baseRepository.Get<receipt>(q => q.RECEIPT_ID == receiptid && q.IS_BILLING == "Y", false);
                if (receipt != null)
                {
                    // Set only when the external charge reports failure; it makes the method skip
                    // the whole billing block.
                    bool isPaymentFailed = false;
                    // Only payment mode "S100" sends the external charge event; every other mode
                    // goes straight to billing.
                    if (costDto.PAYMENT_MODE == "S100")
                    {
                        receipt_udf udf = baseRepository.Get<receipt_udf>(q => q.RECEIPT_ID == receiptid, false);
                        // The charge object falls back to the receipt owner when CHARGE_OBJECT_ID
                        // is null or empty.
                        string chargeobjectid = receipt.CHARGE_OBJECT_ID;
                        if (string.IsNullOrEmpty(chargeobjectid))
                        {
                            chargeobjectid = receipt.OWNER_ID;
                        }
                        // The payload is a JSON array of nine strings in a fixed order. The
                        // warehouse entry is the last dot-separated segment of WH_ID, so "A.B.C"
                        // sends "C". The amount is sent as PAYMENT_COST.ToString().
                        SimpleJsonData reuslt =  MsgServiceProxy.GetInstance().ExcuteEvent("", "WMS中储实际收款", loginuserinfo.TTID, new string[]
                        {
                            receipt.INBOUND_ID,
                            "入库单",
                            receipt.RECEIPT_ID,
                            costDto.PAYMENT_COST.ToString(), 
                            receipt.WH_ID.Split('.').LastOrDefault(),
                            chargeobjectid,
                            costDto.CHARGE_OBJECT_NAME,//收费对象名称
                            "扣款",
                            loginuserinfo.UserID
                        }.JsonSerializer(false));
                        // A null result skips the cost trail and leaves isPaymentFailed false, so
                        // billing still goes ahead as if no charge had been sent.
                        if(reuslt != null)
                        {
                            // The amount is appended to the receipt's cost trail whether the event
                            // reports success or failure.
                            udf.R_UDF30 = receiptCostSave(udf.R_UDF30, costDto.PAYMENT_COST.ToString());
                            baseRepository.Update<receipt_udf>(udf);
                            if (reuslt.Flag)
                            {
                                // Success path: logs the operation with the paid amount and
                                // records an "Y" sync entry, which never raises an error.
                                ReceiptOperationNew(receiptid, "InboundInfoService_000333", "{1}{2},{3}:" + costDto.PAYMENT_COST.ToString() + "{4}", C.R("InboundInfoService_000333,InboundInfoService_000355,InboundInfoService_000372,InboundInfoService_000336"), wh);
                                syncs.Add(new SyncResult()
                                {
                                    WH_ID = "",
                                    DATA_ID = receiptid,
                                    IS_OK = "Y",
                                    ERROR_MSG = C.R("InboundInfoService_000337")
                                });
                            }
                            else
                            {
                                // Failure path: the same log entry as on success, but with the
                                // returned message appended after the amount.
                                ReceiptOperationNew(receiptid, "InboundInfoService_000333", "{1}{2},{3}:" + costDto.PAYMENT_COST.ToString() + "{4}" + reuslt.Msg?.ToString(), C.R("InboundInfoService_000333,InboundInfoService_000355,InboundInfoService_000372,InboundInfoService_000336"), wh);
                                // The failed charge undoes the bill: its invoice status rows,
                                // detail lines and header are deleted. Invoice type "10" is used
                                // for receivables and "20" for payables. BILL_TYPE is compared
                                // case-insensitively.
                                if (costDto.BILL_TYPE.ToLower() == "receivable")
                                {
                                    baseRepository.Delete<billing_invoice_status>(d => d.INVOICE_ID == costDto.BILL_ID && d.INVOICE_TYPE == "10");
                                    baseRepository.Delete<billing_receivable_detail>(d => d.RECEIVABLE_ID == costDto.BILL_ID);
                                    baseRepository.Delete<billing_receivable>(d => d.RECEIVABLE_ID == costDto.BILL_ID);
                                }
                                else if (costDto.BILL_TYPE.ToLower() == "payable")
                                {
                                    // Same deletion as the receivable branch, keyed on PAYABLE_ID
                                    // and invoice type "20".
                                    baseRepository.Delete<billing_invoice_status>(d => d.INVOICE_ID == costDto.BILL_ID && d.INVOICE_TYPE == "20");
                                    baseRepository.Delete<billing_payable_detail>(d => d.PAYABLE_ID == costDto.BILL_ID);
                                    baseRepository.Delete<billing_payable>(d => d.PAYABLE_ID == costDto.BILL_ID);
                                }
                                // Clearing the flag takes effect through the receipt Update before
                                // the commit. CostCheckUpdateStatus is called here with 0 and
                                // true, instead of the 42 and false used on the billing path.
                                receipt.IS_BILLING = "N";
                                _ReceiptService.CostCheckUpdateStatus(receiptid, 0, true);
                                // This "N" entry is what makes the method throw, and so return the
                                // formatted failure message, after the deletions are committed.
                                syncs.Add(new SyncResult()
                                {
                                    WH_ID = "",
                                    DATA_ID = receiptid,
                                    IS_OK = "N",
                                    ERROR_MSG = string.Format(C.R("InboundInfoService_000339"), reuslt.Msg)
                                });
                                isPaymentFailed = true;
                            }
                        }
                    }
                    if (!isPaymentFailed)
                    {
                        #region 记入应收应付单
                        // Only modes "10", "30" and "S100" stamp the status steps and update the
                        // bill. Any other mode jumps straight to the receipt status update and the
                        // log entry.
                        if (costDto.PAYMENT_MODE == "10" || costDto.PAYMENT_MODE == "30" || costDto.PAYMENT_MODE == "S100")
                        {
                            // Default bill status, kept when no step gets stamped in the loop
                            // below.
                            int status = 10;
                            // The bill's status steps are taken in SEQ_NO order, keeping only
                            // those with STATUS at most 30. The same list is reused later for the
                            // auto-audit step.
                            List<billing_invoice_status> statusModelList = baseRepository.GetByQuery<billing_invoice_status>(q => q.INVOICE_ID == costDto.BILL_ID).OrderBy(o => o.SEQ_NO).Where(s => s.STATUS <= 30).ToList();
                            if (statusModelList != null && statusModelList.Count > 0)
                            {
                                // Each open step is stamped with now and the current user, and
                                // status ends as the last stamped step's STATUS. Example: steps 10
                                // (done), 15, 20, 30 with mode "10" stamps 20 then 30, so status
                                // is 30.
                                foreach (var sta in statusModelList)
                                {
                                    // Step 15 is never stamped here, whatever the mode.
                                    if (sta.STATUS == 15)
                                    {
                                        continue;
                                    }
                                    // With mode "30", steps 20 and 30 are also left alone. In the
                                    // example above nothing new is stamped and status stays at its
                                    // default of 10.
                                    if (costDto.PAYMENT_MODE == "30")
                                    {
                                        if (sta.STATUS == 30)
                                        {
                                            continue;
                                        }
                                        else if (sta.STATUS == 20)
                                        {
                                            continue;
                                        }
                                    }
                                    // A step counts as done when EXECUTE_DATE has a value other
                                    // than DateTime.MinValue; a MinValue date is treated as not
                                    // executed.
                                    if (sta.EXECUTE_DATE.HasValue && sta.EXECUTE_DATE.GetValueOrDefault() != DateTime.MinValue)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        sta.EXECUTE_DATE = DateTime.Now;
                                        sta.EXECUTE_BY = loginuserinfo.UserID;
                                        baseRepository.Update(sta);
                                        status = sta.STATUS;
                                    }
                                }
                            }
                            //获取应收单对象
                            if (costDto.BILL_TYPE.ToLower() == "receivable")
                            {
                                // The bill header must exist; a missing id raises a business
                                // error, returned to the caller as text.
                                billing_receivable receivableModel = baseRepository.GetByID<billing_receivable>(costDto.BILL_ID);
                                if (receivableModel == null)
                                {
                                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("InboundInfoService_000340"), costDto.BILL_ID));
                                }
                                billing_contract contractModel = baseRepository.GetByQuery<billing_contract>(q => q.CONTRACT_ID == receivableModel.CONTRACT_ID).FirstOrDefault();
                                // When the contract auto-audits, mode "30" additionally stamps the
                                // first status-20 step. It does so even if that step already has a
                                // date, and status then becomes 20.
                                if (contractModel.IS_AUTO_AUDIT_CREDENCE == "Y")
                                {
                                    if (costDto.PAYMENT_MODE == "30")
                                    {
                                        var invoiceStatusModel = statusModelList.FirstOrDefault(f => f.STATUS == 20);
                                        if (invoiceStatusModel != null)
                                        {
                                            invoiceStatusModel.EXECUTE_DATE = DateTime.Now;
                                            invoiceStatusModel.EXECUTE_BY = loginuserinfo.UserID;
                                            baseRepository.Update(invoiceStatusModel);
                                            status = invoiceStatusModel.STATUS;

                                        }
                                    }
                                }
                                // The header takes the invoice number and the status worked out
                                // above; it is saved by the Update after the extra lines.
                                receivableModel.INVOICE_NO = costDto.INVOICE_NUMBER;
                                receivableModel.STATUS = status;
                                receivableModel.UPDATED_DATE = DateTime.Now;
                                receivableModel.UPDATED_BY = loginuserinfo.UserID;

                                if (extraCosts != null && extraCosts.Count > 0)
                                {
                                    var total = 0;
                                    // Reads only the detail with the highest LINE_ID, using a page
                                    // size of 1 sorted descending, to find where new lines start.
                                    var lastDetailModel = baseRepository.GetByPage<billing_receivable_detail>(n => n.RECEIVABLE_ID == costDto.BILL_ID, new PageInfo { PageSize = 1, SortField = "LINE_ID", SortDirection = "DESC" }, out total, true).FirstOrDefault();
                                    // New lines continue after the current maximum. Example: a
                                    // highest LINE_ID of 3 gives the extra costs 4, 5, 6 and so
                                    // on; a bill with no details starts at 1.
                                    decimal lineId = lastDetailModel == null ? decimal.One : lastDetailModel.LINE_ID + decimal.One;
                                    var receivableDetailModels = WmsAutoMapper.Mapper.Map<List<CostInfoQueryDTO>, List<billing_receivable_detail>>(extraCosts);
                                    foreach (var model in receivableDetailModels)
                                    {
                                        model.RECEIVABLE_STATUS_SC = ProcessStatus.New.ToString();
                                        model.IS_SYS = "N";
                                        model.LINE_ID = lineId;
                                        AutoFillModelData(model);
                                        baseRepository.Insert(model);
                                        // The header total grows by each inserted line's charge; a
                                        // null charge adds 0.
                                        receivableModel.TOTAL_RECEIVABLE_CHARGE = receivableModel.TOTAL_RECEIVABLE_CHARGE + model.RECEIVABLE_CHARGE.GetValueOrDefault();
                                        lineId++;
                                    }
                                }
                                baseRepository.Update(receivableModel);
                            }
                            else
                            {
                                // Any BILL_TYPE other than "receivable" lands here, not just
                                // "payable".
                                billing_payable payableModel = baseRepository.GetByID<billing_payable>(costDto.BILL_ID);
                                if (payableModel == null)
                                {
                                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("InboundInfoService_000340"), costDto.BILL_ID));
                                }
                                // Same auto-audit rule as the receivable branch, read from the
                                // payable's contract.
                                billing_contract contractModel = baseRepository.GetByQuery<billing_contract>(q => q.CONTRACT_ID == payableModel.CONTRACT_ID).FirstOrDefault();
                                if (contractModel.IS_AUTO_AUDIT_CREDENCE == "Y")
                                {
                                    if (costDto.PAYMENT_MODE == "30")
                                    {
                                        var invoiceStatusModel = statusModelList.FirstOrDefault(f => f.STATUS == 20);
                                        if (invoiceStatusModel != null)
                                        {
                                            invoiceStatusModel.EXECUTE_DATE = DateTime.Now;
                                            invoiceStatusModel.EXECUTE_BY = loginuserinfo.UserID;
                                            baseRepository.Update(invoiceStatusModel);
                                            status = invoiceStatusModel.STATUS;
                                        }
                                    }
                                }
                                payableModel.INVOICE_NO = costDto.INVOICE_NUMBER;
                                payableModel.STATUS = status;
                                payableModel.UPDATED_DATE = DateTime.Now;
                                payableModel.UPDATED_BY = loginuserinfo.UserID;
                                if (extraCosts != null && extraCosts.Count > 0)
                                {
                                    var total = 0;
                                    // Same next-line-number lookup as for receivables, on the
                                    // payable details.
                                    var lastDetailModel = baseRepository.GetByPage<billing_payable_detail>(n => n.PAYABLE_ID == costDto.BILL_ID, new PageInfo { PageSize = 1, SortField = "LINE_ID", SortDirection = "DESC" }, out total, true).FirstOrDefault();
                                    decimal lineIdDecimal = lastDetailModel == null ? decimal.One : lastDetailModel.LINE_ID + decimal.One;
                                    var payableDetailModels = WmsAutoMapper.Mapper.Map<List<CostInfoQueryDTO>, List<billing_payable_detail>>(extraCosts);
                                    foreach (var model in payableDetailModels)
                                    {
                                        model.PAYABLE_STATUS_SC = ProcessStatus.New.ToString();
                                        model.IS_SYS = "N";
                                        model.LINE_ID = lineIdDecimal;
                                        AutoFillModelData(model);
                                        baseRepository.Insert(model);
                                        // The payable header total grows by each new line's
                                        // PAYABLE_CHARGE; null counts as 0.
                                        payableModel.TOTAL_RPAYABLE_CHARGE = payableModel.TOTAL_RPAYABLE_CHARGE + model.PAYABLE_CHARGE.GetValueOrDefault();
                                        lineIdDecimal++;
                                    }
                                }
                                baseRepository.Update(payableModel);
                            }

                        }
                        #endregion 计入应收应付

                        //修改业务主单的记入标示 
                        _ReceiptService.CostCheckUpdateStatus(receiptid, 42, false);
                        // Logged only when billing was not skipped, after the receipt status
                        // update with 42 and false.
                        ReceiptOperationNew(receiptid, "InboundInfoService_000333", "{1}{2}{3}", "BillingService_000085,InboundInfoService_000355,InboundInfoService_000341", wh);
                    }
                    // The receipt is saved on both paths, so the IS_BILLING reset from a failed
                    // charge is kept.
                    baseRepository.Update(receipt);
                    // The commit comes before the failure check below, so the bill deletions from
                    // a failed charge are already persisted when the error is reported.
                    unitOfWork.Commit(true);
                }
                else
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("InboundInfoService_000342"));
                }
                // Turns the first "N" outcome into a business error, which the catch returns as
                // the method's message.
                if(syncs.FirstOrDefault(f=>f.IS_OK=="N") != null)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(syncs.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown before the commit return here without Commit having been
                // called.
                return ex.Message;
            }
            // An empty string is the success result.
            return string.Empty;
        }

        /// <summary>
        /// 拼接回写入库单的入库费用数据
        /// 格式:
        /// 1.(R为入库,F为返仓)
        /// R:30;F:30;R:40;R:140
        /// </summary>
        /// <param name="oldCostStr">原入库费用数据</param>
        /// <param name="nowCostStr">现入库费用</param>
        private string receiptCostSave(string oldCostStr, string nowCostStr)
        {
            //判断第一次保存
            if (string.IsNullOrEmpty(oldCostStr))
            {
                // The first amount written gets the "F:" prefix, so a null or empty trail with 30
                // becomes "F:30".
                return "F:" + nowCostStr;
            }
            else
            {
                // Later amounts are appended with ";R:", so "F:30" plus 40 becomes "F:30;R:40".
                return oldCostStr + ";R:" + nowCostStr;
            }
        }


        #region SaveSerialDetailAndReceiving

        /// <summary>
        /// 序列号收货
        /// </summary> 
        /// <param name="receiptId">通知单Id</param>
        /// <param name="skuId">商品Id(商品条码)</param>
        /// <param name="ownerId">BUId</param>
        /// <param name="skulot">序列号收货对象</param>
        /// <param name="tolpnid">目标lpnId，如果为空则自动生成</param>
        /// <param name="tocaseid">目标容器号</param>
        /// <param name="tolocid">目标储位</param>
        /// <param name="qty">收货量</param>
        public void SaveSerialDetailAndReceiving(string receiptId, string skuId, string ownerId, LotAttributeDTO skulot, string tolpnid, string tocaseid, string tolocid, decimal qty, ReceivingSkuDTO receivingInfo, List<string> serialList, string checkType, string externalid = "")
        {
            // Resolved from the class-level container instead of a per-call one, as SaveChargeCost
            // does.
            CrudRepositoryBase baseRepository = unity.Resolve<CrudRepositoryBase>();

            // The external id is consulted only when no receipt id is given, and the first id it
            // maps to is used.
            if (string.IsNullOrEmpty(receiptId) && !string.IsNullOrEmpty(externalid))//优先使用单号
            {
                receiptId = GetIdByExtID(unity, externalid).FirstOrDefault();
            }

            WHConfigQueryDTO wh = unity.Resolve<WHConfigQueryDTO>();
            // LPN precedence: the explicit tolpnid, then receivingInfo.LpnId, then a freshly
            // generated number when AutoGenLpn is set. Otherwise the value stays empty.
            string newLpnid = tolpnid;
            if (string.IsNullOrEmpty(newLpnid) && receivingInfo != null)
            {
                if (!string.IsNullOrEmpty(receivingInfo.LpnId))
                {
                    newLpnid = receivingInfo.LpnId;
                }
                else if (receivingInfo.AutoGenLpn)
                {
                    var lpnList = unity.Resolve<NextNumGenService>().GenNextNumStr("LPN_ID", 1, null, wh);
                    // Exactly one generated LPN is required; any other count is a business error.
                    if (lpnList.Count != 1)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("InboundInfoService_000234"));
                    }
                    newLpnid = lpnList[0];
                }
            }

            // skuId may arrive as a barcode; it is replaced by the first SKU id that the owner and
            // barcode resolve to.
            var skuList = SCM.WMS7.Service.Common.CommonMethod.GetSkuIDBySkuBarcode(ownerId, skuId, unity);
            if (skuList == null || skuList.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("InboundInfoService_000347"));
            }
            skuId = skuList.First();
            // The receipt must have at least one detail line for this SKU; the first line supplies
            // the SKU name written onto the serial rows.
            List<v_receipt_detail_list> searchreciptlinemodel = (baseRepository.GetByQuery<v_receipt_detail_list>(n => n.RECEIPT_ID.Equals(receiptId) && n.SKU_ID.Equals(skuId)));

            if (searchreciptlinemodel.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("InboundInfoService_000348"));
            }
            string skuname = searchreciptlinemodel.First().SKU_NAME;
            DTO_LOGIN_USER_INFO loginuserinfo = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();

            // Pending serial history rows are selected by receipt, New status and the current user
            // as creator. The filter does not include the SKU.
            var processData = new DefaultLambdaExpression<SCM.WMS7.Model.Models.receipt_serial_detail_history>();
            processData.Append("RECEIPT_ID", receiptId);
            processData.Append("RECEIPT_SERIAL_STATUS", CommonStatus.New);
            processData.Append("CREATED_BY", loginuserinfo.UserID);
            // With a null or empty serialList, every pending row this user created on the receipt
            // is taken; otherwise only the listed serial numbers are.
            if (serialList != null && serialList.Count > 0)
            {
                processData.Contains("SERIAL_NO", serialList);
            }
            var processModels = baseRepository.GetByQuery<SCM.WMS7.Model.Models.receipt_serial_detail_history>(processData.GetExpression()).ToList();
            // No matching pending rows means there is nothing to receive, which raises a business
            // error.
            if (processModels.Count() == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("InboundInfoService_000349"));
            }
            // Every selected row gets the same SKU name, lot attributes, LPN, location and
            // container in memory. These values reach the save only through the DTOs mapped below.
            foreach (var model in processModels)
            {
                model.SKU_NAME = skuname;
                model.LOT_ATTR01 = skulot.LOT_ATTR01;
                model.LOT_ATTR02 = skulot.LOT_ATTR02;
                model.LOT_ATTR03 = skulot.LOT_ATTR03;
                model.LOT_ATTR04 = skulot.LOT_ATTR04;
                model.LOT_ATTR05 = skulot.LOT_ATTR05;
                model.LOT_ATTR06 = skulot.LOT_ATTR06;
                model.LOT_ATTR07 = skulot.LOT_ATTR07;
                model.LOT_ATTR08 = skulot.LOT_ATTR08;
                model.LOT_ATTR09 = skulot.LOT_ATTR09;
                model.LOT_ATTR10 = skulot.LOT_ATTR10;
                model.LOT_ATTR11 = skulot.LOT_ATTR11;
                model.LOT_ATTR12 = skulot.LOT_ATTR12;
                model.LOT_ATTR13 = skulot.LOT_ATTR13;
                model.LOT_ATTR14 = skulot.LOT_ATTR14;
                model.LOT_ATTR15 = skulot.LOT_ATTR15;
                model.EXPIRE_DATE = skulot.EXPIRE_DATE;
                model.EXTERNAL_LOT = skulot.EXTERNAL_LOT;
                model.LOT_ATTR16 = skulot.LOT_ATTR16;
                model.LOT_ATTR17 = skulot.LOT_ATTR17;
                model.LOT_ATTR18 = skulot.LOT_ATTR18;
                model.LOT_ATTR19 = skulot.LOT_ATTR19;
                model.LOT_ATTR20 = skulot.LOT_ATTR20;
                model.LOT_ATTR21 = skulot.LOT_ATTR21;
                model.LOT_ATTR22 = skulot.LOT_ATTR22;
                model.LOT_ATTR23 = skulot.LOT_ATTR23;
                model.LOT_ATTR24 = skulot.LOT_ATTR24;
                model.LOT_ATTR25 = skulot.LOT_ATTR25;
                model.LOT_ATTR26 = skulot.LOT_ATTR26;
                model.LOT_ATTR27 = skulot.LOT_ATTR27;
                model.LOT_ATTR28 = skulot.LOT_ATTR28;
                model.LOT_ATTR29 = skulot.LOT_ATTR29;
                model.LOT_ATTR30 = skulot.LOT_ATTR30;
                model.FACTORY_CODE = skulot.FACTORY_CODE;
                model.STORAGE_LOCATION = skulot.STORAGE_LOCATION;
                model.LPN_ID = newLpnid;
                model.LOC = tolocid;
                model.CASE_ID = tocaseid;
                model.PRODUCE_DATE = skulot.PRODUCE_DATE;
                model.SKU_PROPERTY = skulot.SKU_PROPERTY;
                model.VENDOR_ID = skulot.VENDOR_ID;
            }
            var editModel = new List<ReceiptSerialDetailHistoryEditDTO>();
            // Maps into the existing editModel list, which then carries the updated rows to the
            // serial service.
            WmsAutoMapper.Mapper.Map<List<SCM.WMS7.Model.Models.receipt_serial_detail_history>, List<ReceiptSerialDetailHistoryEditDTO>>(processModels, editModel);
            ReceiptSerialService _ReceiptSerial = unity.Resolve<ReceiptSerialService>();
            //处理数据
            _ReceiptSerial.SetProcessData(receiptId, ownerId, skuId, false, false, null);
            _ReceiptSerial.SetProcessData(editModel);
            _ReceiptSerial.SaveReceiptSerialAndReceiving(checkType);
        }

        #endregion
    }
}
