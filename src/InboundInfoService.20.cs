/*
 * Two receipt tasks live here. ConvertVendorSku fills blank SKU_IDs on a receipt edit DTO from the
 * owner/vendor SKU mappings. It runs a cheap gate first, then checks owner and vendor, then does
 * one batch lookup, and finally throws a message listing every vendor code it could not resolve.
 * ReceiptChargeCost resolves its repositories and services from a warehouse-specific container and
 * loads the receipt with its related rows. It charges the receipt if it is not yet billed, then
 * fills a cost DTO from the inbound receivable or, failing that, the payable. If neither exists it
 * rolls the billing flag and status back and throws.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.Common;
using System.Security.Cryptography.X509Certificates;
using SCM.WMS7.Service.Common;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Query.Custom;
using SCM.WMS7.DTO.Edit;
using Dapper;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Request.Custom;
using SCM.WMS7.Model.Models.Common;
using Quantum.Framework;
using SCM.WMS7.DTO.Query.Mobile;
using SCM.WMS7.DTO.Edit.Custom;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// 入库单转换VendorSKU
        /// </summary>
        /// <param name="receiptEdit"></param>
        public void ConvertVendorSku(ReceiptEditDTO receiptEdit)
        {
            // The gate returns before the owner/vendor checks, so receipts whose lines already
            // carry SKU_IDs never need an owner or vendor.
            if (!IsNeedConvert(receiptEdit))
            {
                return;
            }

            // This check must come before the lookup because the mapping query and the match below
            // both filter on OWNER_ID and VENDOR_ID.
            CheckRequired(receiptEdit);
            // One query fetches the mappings for all vendor codes on the receipt, rather than one
            // query per line.
            List<sku_related_vendor> relatedVendors = GetSkuRelatedVendor(receiptEdit);
            // Only lines with an empty SKU_ID are touched. If several mappings match, the first is
            // taken; if none match, SKU_ID becomes null and the line is reported below.
            receiptEdit.ReceiptDetailList.Where(c => string.IsNullOrEmpty(c.SKU_ID)).ForEach(item =>
            {
                item.SKU_ID = relatedVendors.FirstOrDefault(c => c.OWNER_ID == receiptEdit.OWNER_ID && c.VENDOR_ID == receiptEdit.VENDOR_ID && c.VENDOR_SKU_ID == item.VENDOR_SKU_ID)?.SKU_ID;
            });
            // Lines with neither SKU_ID nor vendor code are not reported here. Example: vendor
            // codes A (mapped) and B (unmapped) leave only the B line in this set.
            var notExistsVendorSKuId = receiptEdit.ReceiptDetailList.Where(c => string.IsNullOrEmpty(c.SKU_ID) && !string.IsNullOrEmpty(c.VENDOR_SKU_ID));
            if (notExistsVendorSKuId.Any())
            {
                // The unresolved vendor codes are joined with commas, e.g. "B,C", between the two
                // localized message parts.
                string errMsg = string.Join(",", notExistsVendorSKuId.Select(c => c.VENDOR_SKU_ID).ToList());
                throw new BusinessException(C.R("VENDOR_SKU_ID") + errMsg + C.R("不存在"));
            }

        }

        private List<sku_related_vendor> GetSkuRelatedVendor(ReceiptEditDTO receiptEdit)
        {
            // Lines without a vendor code are left out so that the Contains filter only sees real
            // codes.
            var vendorSkuIds = receiptEdit.ReceiptDetailList.Where(c => !string.IsNullOrEmpty(c.VENDOR_SKU_ID)).Select(c => c.VENDOR_SKU_ID);
            // The owner and vendor filters here are the same pair the caller matches on, so every
            // returned row can satisfy that match.
            return _crud.GetByQuery<sku_related_vendor>(c => c.VENDOR_ID == receiptEdit.VENDOR_ID && c.OWNER_ID == receiptEdit.OWNER_ID && vendorSkuIds.Contains(c.VENDOR_SKU_ID), true, false).ToList();
        }

        private bool IsNeedConvert(ReceiptEditDTO receiptEdit)
        {
            // A null or empty detail list means there is nothing to convert.
            if (receiptEdit.ReceiptDetailList == null || receiptEdit.ReceiptDetailList.Count == 0)
            {
                return false;
            }
            // Conversion is needed only if at least one line has a vendor code but no SKU_ID.
            if (!receiptEdit.ReceiptDetailList.Any(c => string.IsNullOrEmpty(c.SKU_ID) && !string.IsNullOrEmpty(c.VENDOR_SKU_ID)))
            {
                return false;
            }
            return true;

        }

        private void CheckRequired(ReceiptEditDTO receiptEdit)
        {
            // Both IDs are required; an empty owner is reported first, before the vendor is
            // checked.
            if (string.IsNullOrEmpty(receiptEdit.OWNER_ID))
            {
                throw new BusinessException(C.R("OWNER_ID") + C.R("不能为空"));
            }
            if (string.IsNullOrEmpty(receiptEdit.VENDOR_ID))
            {
                throw new BusinessException(C.R("VENDOR_ID") + C.R("不能为空"));
            }
        }
        #region 费用确认
        /// <summary>
        /// 生成费用委托单
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public CostInfoEditDTO ReceiptChargeCost(string receiptid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            string userSessionId = UserContext.GetUserSessionID();
            // wh is passed by reference, so the billing call below receives whatever warehouse
            // config this lookup leaves in it.
            var container = UnityTool.GetUnityContainer(ref wh);
            // The work below goes through repositories and services resolved from this container,
            // not through the instance's own _crud.
            var _crudEntity = container.Resolve<CrudRepositoryBase>();
            var billSvc = container.Resolve<BillingService>();
            var receiptSvc = container.Resolve<ReceiptService>();
            var user = UserContext.GetLoginUser();
            var unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            // BILL_ID stays empty unless a receivable or payable is found, and the check after the
            // commit relies on that.
            var costInfoEdit = new CostInfoEditDTO()
            {
                ORDER_ID = receiptid
            };
            var dicStatus = CommonMethod.GetSysCodeDictonary("ReceiptStatus", container);
            var rec = _crudEntity.GetByID<receipt>(receiptid);
            if (rec != null)
            {

                // Only receipts in one of these three statuses may be charged; any other status
                // throws before the related rows are loaded.
                if (!new decimal[] { InvOtransferStatus.New, ReceiptStatus.Received, 41 }.Contains(rec.RECEIPT_STATUS_SC))
                {
                    throw new BusinessException(C.R("InboundInfoService_000328") /*只有【新建】，【已收货】，【费用确认不通过】作业单才能生成转账单！*/);
                }
                var recArrival = _crudEntity.GetByID<receipt_arrival>(receiptid);
                var recTradePartner = _crudEntity.GetByID<receipt_trade_partner>(receiptid);
                var recTransport = _crudEntity.GetByID<receipt_transport>(receiptid);
                var recUdf = _crudEntity.GetByID<receipt_udf>(receiptid);
                // The edit DTO is built from the main receipt row, then each related row (arrival,
                // trade partner, transport, UDF) is mapped onto it in turn.
                var receipt = rec.Map<ReceiptEditDTO>();
                recArrival.Map(receipt);
                recTradePartner.Map(receipt);
                recTransport.Map(receipt);
                recUdf.Map(receipt);
                // Charging runs only when IS_BILLING is not "Y", so calling again for a billed
                // receipt goes straight to reading the existing bill.
                if (rec.IS_BILLING != "Y")
                {
                    var param = new BillingChargeParameters();
                    billSvc.BuildReceiptCharge(container, receipt, param, wh);
                    // A non-empty OutReceivableId is taken as a successful charge. The flag and
                    // the status move to 41 are committed at once, before the bill lookup.
                    if (!string.IsNullOrEmpty(param.OutReceivableId))
                    {
                        //应收成功向右移动订单状态
                        rec.IS_BILLING = "Y";
                        AutoFillModelData(rec);
                        receiptSvc.CostCheckUpdateStatus(receiptid, 41, false);
                        unitOfWork.Commit();
                    }
                }

                // This dictionary turns a payment mode code into display text; codes missing from
                // it are shown as the raw code.
                var payMethodDictonary = ConvertValueRegister.ResolveConvertValue<SCM.Contract.ConvertValue.Configration.IPrivateSysCodeConvert>().GetConvertDictionary("PayMethod");

                var payableCrud = container.Resolve<CrudRepository<billing_payable>>();
                var payableDetailCrud = container.Resolve<CrudRepository<billing_payable_detail>>();
                var receivableCrud = container.Resolve<CrudRepository<billing_receivable>>();
                var receivableDetailCrud = container.Resolve<CrudRepository<billing_receivable_detail>>();
                // Receivables are checked first, and only the first inbound receivable whose
                // STATUS is 10, 20 or 25 is used. Payables are checked only when none is found.
                var receivableModel = receivableCrud.GetByQuery(q => q.BILLING_ORDER_ID == receiptid && q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Inbound && new decimal[] { 10, 20, 25 }.Contains(q.STATUS), true, false).FirstOrDefault();
                if (receivableModel != null)
                {
                    var newOwner = "";
                    // The charge object is recomputed from the receipt; when it is non-empty it
                    // replaces the bill's charge object ID and name before the commit below.
                    var chargeObjectID = billSvc.BuiltBillingChargeObjectID(receipt);
                    if (!string.IsNullOrEmpty(chargeObjectID))
                    {
                        newOwner = container.Resolve<CrudRepository<owner>>().GetByID(chargeObjectID).OWNER_NAME;
                    }
                    if (!string.IsNullOrEmpty(chargeObjectID))
                    {
                        receivableModel.CHARGE_OBJECT_ID = chargeObjectID;
                        receivableModel.CHARGE_OBJECT_NAME = newOwner;
                    }
                    costInfoEdit.BILL_ID = receivableModel.RECEIVABLE_ID;
                    costInfoEdit.BILL_TYPE = "Receivable";
                    costInfoEdit.BILL_TYPE_DESCR = C.R("应收");
                    costInfoEdit.PAYMENT_MODE = receivableModel.PAYMENT_MODE;
                    // Example: a mode code with no entry in the dictionary gives
                    // PAYMENT_MODE_DESCR equal to the code itself.
                    costInfoEdit.PAYMENT_MODE_DESCR = payMethodDictonary.ContainsKey(costInfoEdit.PAYMENT_MODE) ? payMethodDictonary[costInfoEdit.PAYMENT_MODE] : costInfoEdit.PAYMENT_MODE;
                    // Both the bill total and the payment cost come from the same total charge.
                    costInfoEdit.BILL_TOTAL = receivableModel.TOTAL_RECEIVABLE_CHARGE.ToString();
                    costInfoEdit.PAYMENT_COST = receivableModel.TOTAL_RECEIVABLE_CHARGE.ToString();
                    costInfoEdit.CHARGE_OBJECT_ID = receivableModel.CHARGE_OBJECT_ID;
                    costInfoEdit.CHARGE_OBJECT_NAME = receivableModel.CHARGE_OBJECT_NAME;
                    costInfoEdit.BILLING_BUSINESS_TYPE_SC = receivableModel.BILLING_BUSINESS_TYPE_SC;
                    var recvCostInfoList = receivableDetailCrud.GetByQuery(q => q.RECEIVABLE_ID == receivableModel.RECEIVABLE_ID, true, false);
                    costInfoEdit.COST_INFO_QUERY_LIST = recvCostInfoList.Map<List<CostInfoQueryDTO>>();
                }
                else
                {
                    // The payable branch mirrors the receivable branch, with the payable's own
                    // IDs, totals and detail rows.
                    var payableModel = payableCrud.GetByQuery(q => q.BILLING_ORDER_ID == receiptid && q.BILLING_BUSINESS_TYPE_SC == BillBusinessType.Inbound && new decimal[] { 10, 20, 25 }.Contains(q.STATUS), true, false).FirstOrDefault();
                    if (payableModel != null)
                    {
                        var newOwner = "";
                        var chargeObjectID = billSvc.BuiltBillingChargeObjectID(receipt);
                        if (!string.IsNullOrEmpty(chargeObjectID))
                        {
                            newOwner = container.Resolve<CrudRepository<owner>>().GetByID(chargeObjectID).OWNER_NAME;
                        }
                        if (!string.IsNullOrEmpty(chargeObjectID))
                        {
                            payableModel.CHARGE_OBJECT_ID = chargeObjectID;
                            payableModel.CHARGE_OBJECT_NAME = newOwner;
                        }
                        costInfoEdit.BILL_ID = payableModel.PAYABLE_ID;
                        costInfoEdit.BILL_TYPE = "Payable";
                        costInfoEdit.BILL_TYPE_DESCR = C.R("BaseInfoService_000294");
                        costInfoEdit.PAYMENT_MODE = payableModel.PAYMENT_MODE;
                        costInfoEdit.PAYMENT_MODE_DESCR = payMethodDictonary.ContainsKey(costInfoEdit.PAYMENT_MODE) ? payMethodDictonary[costInfoEdit.PAYMENT_MODE] : costInfoEdit.PAYMENT_MODE;
                        costInfoEdit.BILL_TOTAL = payableModel.TOTAL_RPAYABLE_CHARGE.ToString();
                        costInfoEdit.PAYMENT_COST = payableModel.TOTAL_RPAYABLE_CHARGE.ToString();
                        costInfoEdit.CHARGE_OBJECT_ID = payableModel.CHARGE_OBJECT_ID;
                        costInfoEdit.CHARGE_OBJECT_NAME = payableModel.CHARGE_OBJECT_NAME;
                        costInfoEdit.BILLING_BUSINESS_TYPE_SC = payableModel.BILLING_BUSINESS_TYPE_SC;
                        var payCostInfoList = payableDetailCrud.GetByQuery(q => q.PAYABLE_ID == payableModel.PAYABLE_ID, true, false);
                        costInfoEdit.COST_INFO_QUERY_LIST = payCostInfoList.Map<List<CostInfoQueryDTO>>();
                    }
                }
                // This commit covers any charge object changes made to the loaded bill above.
                unitOfWork.Commit();

                // An empty BILL_ID means neither bill exists. IS_BILLING is reset to "N" and the
                // status is moved back, and both are committed before the throw so the rollback
                // persists while the error still reaches the caller.
                if (string.IsNullOrEmpty(costInfoEdit.BILL_ID))
                {
                    rec.IS_BILLING = "N";
                    AutoFillModelData(rec);
                    //删除应收应付成功向左移动订单状态
                    receiptSvc.CostCheckUpdateStatus(receiptid, 0, true);
                    unitOfWork.Commit();
                    throw new BusinessException(C.R("InboundInfoService_000329")/*计费失败，请检查订单数量或者计费规则是否正确设置！*/);
                }
                costInfoEdit.CHECK_COMPLETE = "N";
                // Each element is replaced by its converted object in COST_INFO_QUERY_LIST.
                costInfoEdit.COST_INFO_QUERY_LIST = costInfoEdit.COST_INFO_QUERY_LIST.Select(f => f.ToConvertValue<CostInfoQueryDTO>()).ToList();
                costInfoEdit.OMS_ID = rec.INBOUND_ID;
                // COST_QTY is the sum of BILLING_QTY over the detail lines; e.g. lines with 3 and
                // 5 give "8".
                costInfoEdit.COST_QTY = costInfoEdit.COST_INFO_QUERY_LIST.Sum(s => s.BILLING_QTY).ToString();
                costInfoEdit.GUID = receiptid;
                // The operation log entry is written only on this success path, after the DTO is
                // fully built.
                ReceiptOperationNew(receiptid, C.R("InboundInfoService_000333")/*【已计费】*/, string.Empty, "InboundInfoService_000330" /*生成计费*/);
            }
            else
            {
                // An unknown receipt ID throws instead of returning an empty DTO.
                throw new BusinessException(C.R("InboundInfoService_000331")/*系统中没有找到该入库单据！*/);
            }
            return costInfoEdit;
        }
        #endregion
    }
}
