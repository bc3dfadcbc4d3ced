/*
 * Builds billing charge log content for receipt, shipping order and inventory transfer documents
 * without creating a voucher or querying fees. Each path resolves a BillingService, checks that
 * the billing owner has a payer for the order type, and builds from the planned lines the detail
 * rows that billing reads. It then calls the matching BillingService builder and copies the total
 * charge and payment mode from the BillingChargeParameters into a ChargeResult. The ByEntity
 * methods use this service's own container and rethrow failures after logging the input.
 * BuildOMSCharge parses JSON inside a child container for one warehouse and reports failures
 * through ErrorMsg instead.
 */
using AutoMapper;
using AutoMapper.Internal;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommandEx.Common;
using Quantum.FrameWorkCore.CommandEx.Interface;
using Quantum.FrameWorkCore.Domain.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.RpcEx.Invoker.AjaxClientInvoker;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebSocketEx.Server;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Domain;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceModel;
using System.ServiceModel.Channels;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mobile;
using SCM.Contract.WebWork.IService;
using Quantum.Applications;
using Quantum.Applications.Builder;
using Quantum.Applications.Interface;
using Quantum.Applications.Internal;
using Quantum.Applications.Internal.Extensions;
using System.Web;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// BaseService服务接口实现
    /// </summary>

    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {


        #region 回传订单构建计费任务列表
        /// <summary>
        /// 回传订单构建计费任务列表
        /// </summary>
        /// <returns></returns>
        public string CreateInventoryInvoice(SearchParameters hissearchParameters, WHConfigQueryDTO whconfig, int days = 0)
        {

            // Forwards all three arguments unchanged, so the default of zero days reaches the
            // receipt-tracking method as 0.
            return CreateInventoryInvoiceTrackReceipt(hissearchParameters, whconfig, days);
        }
        #endregion

        #region 生成计费日志内容,传入入库表对象
        /// <summary>
        /// The receipt DTO is changed in place: its history list is rebuilt from the detail lines
        /// before billing reads it.
        /// </summary>
        public ChargeResult BuildReceiptChargeByEntity(ReceiptEditDTO receiptEditDTO)
        {
            ChargeResult result = new ChargeResult();

            // The billing service comes from this service's container, while the charge and
            // parameter objects are new on each call, so no charge state carries over between
            // calls.
            BillingService billingservice = unity.Resolve<BillingService>();
            BillingCharge billingcharge = new BillingCharge();
            BillingChargeParameters chargeParam = new BillingChargeParameters();
            chargeParam.IsCreatedVoucher = false;//不需要账单
            chargeParam.IsSearchCheck = false;//不需要查费用
            chargeParam.bCharge = billingcharge;
            // The receipt path derives the owner through BillingService from the whole DTO, unlike
            // the shipping path, which reads OWNER_ID directly.
            string billingOwner = billingservice.BuiltBillingChargeObjectID(receiptEditDTO);
            //根据订单类型将对应的单据业主和对应的工具方法关联“客户SKU，RULE，工时，促销”到billingMethod
            string orderType = "Inbound";
            PriceMethodPara paymentcell = null; //判断该业主是否存在付款人
            // The payer check runs before the try block, so a missing payer throws without the
            // debug dump of the DTO; paymentcell is filled by reference but not read again.
            if (string.IsNullOrEmpty(billingservice.GetPaymentID(unity, "Owner", billingOwner, orderType, ref paymentcell)))
            {
                throw new Exception(string.Format(C.R("BaseInfoService_000281"), billingOwner));
            }
            try
            {
                // A null or empty detail list skips building history rows, and billing still runs
                // with whatever ReceiptDetailHistoryList the caller supplied.
                if (receiptEditDTO.ReceiptDetailList != null && receiptEditDTO.ReceiptDetailList.Count > 0)
                {
                    // Any history rows passed in are discarded, so billing sees only rows built
                    // from the current details.
                    receiptEditDTO.ReceiptDetailHistoryList = new List<ReceiptDetailHistoryEditDTO>();//初始化
                    foreach(ReceiptDetailEditDTO detail in receiptEditDTO.ReceiptDetailList)
                    {
                        // One line without SKU_OWNER_ID aborts the whole charge, and the history
                        // rows built so far stay on the DTO.
                        if (string.IsNullOrEmpty(detail.SKU_OWNER_ID))
                        {
                            throw new Exception(C.R("BaseInfoService_000282"));
                        }
                        ReceiptDetailHistoryEditDTO historyinfo = new ReceiptDetailHistoryEditDTO();
                        //将detail中的数据赋值给historyinfo
                        WmsAutoMapper.Mapper.Map(detail, historyinfo);
                        // Billing is computed as if every line had been fully received; for
                        // example, expected 12 becomes received 12 on the history row.
                        historyinfo.RECEIVED_QTY = detail.EXPECTED_QTY;  // 1->5 预期数量放进实收数量中
                        receiptEditDTO.ReceiptDetailHistoryList.Add(historyinfo);
                    }
                }
                // The same changed DTO is both the billing entity here and the argument to
                // BuildReceiptCharge.
                chargeParam.objBillingEntityDB = receiptEditDTO;
                chargeParam.TableName = "RECEIPT,RECEIPT_DETAIL,RECEIPT_UDF,RECEIPT_DETAIL_HISTORY,RECEIPT_TRANSPORT,PUTAWAY_DETAIL,PUTAWAY_TASK_DETAIL,QC_DETAIL,QC_DETAIL_HISTORY,v_receipt_list,v_receipt_detail_list,v_receipt_detail_history";//需要进行判断东八时区处理
                // Total and payment mode are read from chargeParam after this call rather than
                // from its return value, which becomes the log content.
                result.LogContent = billingservice.BuildReceiptCharge(unity, receiptEditDTO, chargeParam);
                result.TotalCharge = chargeParam.TOTAL_CONTRACT_CHARGE;
                result.PaymentMode = chargeParam.PaymentMode;
            }
            catch (Exception ex)
            {
                // The DTO is serialized with the history rows built above, so the debug log shows
                // exactly what billing received before the exception is rethrown.
                LogEx.LogDebug(C.R("BaseInfoService_000283:") + JsonConvert.JsonSerializer(receiptEditDTO, false));
                throw ex;
            }
            return result;
        }
        #endregion
        #region 生成计费日志内容,传入出库表对象
        /// <summary>
        /// Shipping orders take the billing owner straight from OWNER_ID, with no derivation
        /// through BillingService.
        /// </summary>
        public ChargeResult BuildShippingOrderChargeByEntity(ShippingOrderEditDTO shippingEditDTO)
        {
            ChargeResult result = new ChargeResult();

            BillingService billingservice = unity.Resolve<BillingService>();
            BillingCharge billingcharge = new BillingCharge();
            BillingChargeParameters chargeParam = new BillingChargeParameters();
            chargeParam.IsCreatedVoucher = false;//不需要账单
            chargeParam.IsSearchCheck = false;//不需要查费用
            chargeParam.bCharge = billingcharge;
            string billingOwner = shippingEditDTO.OWNER_ID;
            //根据订单类型将对应的单据业主和对应的工具方法关联“客户SKU，RULE，工时，促销”到billingMethod
            string orderType = "Outbound";
            PriceMethodPara paymentcell = null; //判断该业主是否存在付款人
            if (string.IsNullOrEmpty(billingservice.GetPaymentID(unity, "Owner", billingOwner, orderType, ref paymentcell)))
            {
                throw new Exception(string.Format(C.R("BaseInfoService_000281"), billingOwner));
            }
            try
            {
                if (shippingEditDTO.ShippingOrderDetailList != null && shippingEditDTO.ShippingOrderDetailList.Count > 0)
                {
                    // Any pick rows passed in are replaced, so billing sees one synthesized pick
                    // row per order line.
                    shippingEditDTO.ShippingPickDetailList = new List<ShippingPickDetailEditDTO>();//初始化
                    foreach (ShippingOrderDetailEditDTO detail in shippingEditDTO.ShippingOrderDetailList)
                    {
                        if (string.IsNullOrEmpty(detail.SKU_OWNER_ID))
                        {
                            throw new Exception(C.R("BaseInfoService_000284"));
                        }
                        ShippingPickDetailEditDTO pickinfo = new ShippingPickDetailEditDTO();
                        //将detail中的数据赋值给pickinfo
                        WmsAutoMapper.Mapper.Map(detail, pickinfo);
                        // Charges assume full allocation; an original quantity of 8 yields a pick
                        // row allocated 8.
                        pickinfo.ALLOCATED_QTY = detail.ORIGINAL_QTY;  // 1->5 预期数量放进实收数量中
                        shippingEditDTO.ShippingPickDetailList.Add(pickinfo);
                    }
                }
                chargeParam.objBillingEntityDB = shippingEditDTO;
                chargeParam.TableName = "SHIPPING_ORDER,SHIPPING_ORDER_DETAIL,SHIPPING_UDF,SHIPPING_PICK_DETAIL,SHIPPING_TRANSPORT,SHIPPING_DETAIL_HISTORY,v_shipping_list,v_shipping_detail_list,v_shipping_pick_list,v_shipping_detail_history";//需要进行判断东八时区处理
                // As on the receipt path, total and payment mode come from chargeParam once this
                // call returns.
                result.LogContent = billingservice.BuildShippingOrderCharge(unity, shippingEditDTO, chargeParam);
                result.TotalCharge = chargeParam.TOTAL_CONTRACT_CHARGE;
                result.PaymentMode = chargeParam.PaymentMode;
            }
            catch (Exception ex)
            {
                // Logs the shipping DTO, including the synthesized pick rows, before rethrowing.
                LogEx.LogDebug(C.R("BaseInfoService_000283:") + JsonConvert.JsonSerializer(shippingEditDTO, false));
                throw ex;
            }
            return result;
        }
        #endregion
        #region 生成计费日志内容,传入调拨单表对象
        /// <summary>
        /// Transfers get fixed BILLING_OWNER and ORDER_FROM_SC values written onto the caller's DTO
        /// before the owner is derived and billed.
        /// </summary>
        public ChargeResult BuildInvOtransferChargeByEntity(InvOtransferEditDTO otransferEditDTO)
        {
            ChargeResult result = new ChargeResult();

            BillingService billingservice = unity.Resolve<BillingService>();
            BillingCharge billingcharge = new BillingCharge();
            BillingChargeParameters chargeParam = new BillingChargeParameters();
            chargeParam.IsCreatedVoucher = false;//不需要账单
            chargeParam.IsSearchCheck = false;//不需要查费用
            chargeParam.bCharge = billingcharge;
            // Set before BuiltBillingChargeObjectID so the owner derivation sees this value; any
            // value from the caller is overwritten.
            otransferEditDTO.BILLING_OWNER = "20";
            string billingOwner = billingservice.BuiltBillingChargeObjectID(otransferEditDTO);
            otransferEditDTO.ORDER_FROM_SC = "FromOms";
            //根据订单类型将对应的单据业主和对应的工具方法关联“客户SKU，RULE，工时，促销”到billingMethod
            string orderType = "Otransfer";
            PriceMethodPara paymentcell = null; //判断该业主是否存在付款人
            if (string.IsNullOrEmpty(billingservice.GetPaymentID(unity, "Owner", billingOwner, orderType, ref paymentcell)))
            {
                throw new Exception(string.Format(C.R("BaseInfoService_000281"), billingOwner));
            }
            try
            {
                // Unlike receipts and shipments, transfer lines are not checked for SKU_OWNER_ID
                // and are copied field by field instead of through the mapper.
                if (otransferEditDTO.detailList != null && otransferEditDTO.detailList.Count > 0)
                {
                    otransferEditDTO.OtransferPickdetailList = new List<InvOtransferOpickDetailQueryDTO>();//初始化
                    foreach (InvOtransferDetailEditDTO detail in otransferEditDTO.detailList)
                    {
                        InvOtransferOpickDetailQueryDTO pickinfo = new InvOtransferOpickDetailQueryDTO();
                        pickinfo.OWNER_ID = detail.OWNER_ID;
                        pickinfo.SKU_ID = detail.SKU_ID;
                        pickinfo.TO_OWNER_ID = detail.TO_OWNER_ID;
                        pickinfo.TO_SKU_ID = detail.TO_SKU_ID;
                        // Convert.ToDecimal turns a null quantity into 0 rather than throwing.
                        pickinfo.OTRANSFER_QTY = Convert.ToDecimal(detail.OTRANSFER_QTY);
                        pickinfo.SKU_OWNER_ID = detail.SKU_OWNER_ID;
                        otransferEditDTO.OtransferPickdetailList.Add(pickinfo);
                    }
                }

                chargeParam.objBillingEntityDB = otransferEditDTO;
                chargeParam.TableName = "INV_OTRANSFER,INV_OTRANSFER_DETAIL,INV_OTRANSFER_OPICK_DETAIL";
                // Transfer billing is given only the three INV_OTRANSFER tables, not views as in
                // the other two paths.
                result.LogContent = billingservice.BuildInvOtransferCharge(unity, otransferEditDTO, chargeParam);

                result.TotalCharge = chargeParam.TOTAL_CONTRACT_CHARGE;
                result.PaymentMode = chargeParam.PaymentMode;
                // Serialized after billing, so the header field and per-line LINE_ID, OTRD_UDF8
                // and OTRD_UDF9 are reported as they stand after BuildInvOtransferCharge; this
                // needs detailList to be non-null, otherwise the Select throws inside the try and
                // is logged and rethrown.
                result.InvOtransfer = JsonConvert.JsonSerializer(new
                {
                    OTR_UDF7 = otransferEditDTO.OTR_UDF7,
                    detail = otransferEditDTO.detailList.Select(n => new
                    {
                        LINE_ID = n.LINE_ID,
                        OTRD_UDF8 = n.OTRD_UDF8,
                        OTRD_UDF9 = n.OTRD_UDF9
                    }).ToList()
                }, false);
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(C.R("BaseInfoService_000283:") + JsonConvert.JsonSerializer(otransferEditDTO, false));
                throw ex;
            }
            return result;
        }
        #endregion

        /// <summary>
        /// 生成计费日志内容
        /// </summary>
        /// <param name="whid">仓库码</param>
        /// <param name="type">订单类型（receipt,shipping,otransfer）</param>
        /// <param name="jsondata">json对象数据</param>
        /// <returns></returns>
        public ChargeResult BuildOMSCharge(string whid, string type, string jsondata)
        {
            ChargeResult result = new ChargeResult();
            // All billing work resolves from the warehouse's child container, not this service's
            // own container, and the scope is disposed when the method leaves the using block.
            using (IWorkContextScope workcontext = UnityTool.GetCreateChildContainer(whid))
            {
                IWmsWorkContext tmpunity = workcontext.WorkContext as IWmsWorkContext;
                BillingService billingservice = tmpunity.Resolve<BillingService>();
                BillingCharge billingcharge = new BillingCharge();
                BillingChargeParameters chargeParam = new BillingChargeParameters();
                chargeParam.IsCreatedVoucher = false;//不需要账单
                chargeParam.IsSearchCheck = false;//不需要查费用
                chargeParam.bCharge = billingcharge;
                // The raw JSON is written to the text log before parsing, so even malformed input
                // is recorded.
                CommonMethod.InsertTxt(C.R("BaseInfoService_000285：") + jsondata, "",true);
                // Starting at zero means any failure, or a type that matches no branch, returns a
                // total of 0.
                result.TotalCharge = 0;
                try
                {
                    ReceiptEditDTO receiptEditDTO = null;
                    ShippingOrderEditDTO shippingEditDTO = null;
                    InvOtransferEditDTO otransferEditDTO = null;
                    string billingOwner = string.Empty;
                    string orderType = string.Empty;
                    // The type match is exact and case-sensitive. An unknown value leaves all DTOs
                    // null and billingOwner and orderType empty for the payer check; if that check
                    // passes, no branch below runs.
                    if (type == "receipt")
                    {
                        receiptEditDTO = JsonConvert.DeserializeObject<ReceiptEditDTO>(jsondata);
                        // Unlike BuildReceiptChargeByEntity, the receipt owner here is OWNER_ID
                        // taken straight from the JSON.
                        billingOwner = receiptEditDTO.OWNER_ID;
                        orderType = "Inbound";
                    }
                    else if (type == "shipping")
                    {
                        shippingEditDTO = JsonConvert.DeserializeObject<ShippingOrderEditDTO>(jsondata);
                        billingOwner = shippingEditDTO.OWNER_ID;
                        orderType = "Outbound";
                    }
                    else if (type == "otransfer")
                    {
                        otransferEditDTO = JsonConvert.DeserializeObject<InvOtransferEditDTO>(jsondata);
                        otransferEditDTO.BILLING_OWNER = "20";
                        // Same transfer setup as BuildInvOtransferChargeByEntity: BILLING_OWNER is
                        // forced before the owner is derived.
                        billingOwner = billingservice.BuiltBillingChargeObjectID(otransferEditDTO);
                        otransferEditDTO.ORDER_FROM_SC = "FromOms";
                        orderType = "Otransfer";
                    }
                    //根据订单类型将对应的单据业主和对应的工具方法关联“客户SKU，RULE，工时，促销”到billingMethod
                    PriceMethodPara paymentcell = null; //判断该业主是否存在付款人
                    // This payer check sits inside the try, so a missing payer ends up in ErrorMsg
                    // instead of being thrown to the caller.
                    if (string.IsNullOrEmpty(billingservice.GetPaymentID(tmpunity, "Owner", billingOwner, orderType, ref paymentcell)))
                    {
                        throw new Exception(string.Format(C.R("BaseInfoService_000286"), billingOwner));
                    }
                    // A second branch on the same type runs only after the payer check; each body
                    // repeats the matching ByEntity method but resolves from tmpunity.
                    if (type == "receipt")
                    {
                        if (receiptEditDTO.ReceiptDetailList != null && receiptEditDTO.ReceiptDetailList.Count > 0)
                        {
                            receiptEditDTO.ReceiptDetailHistoryList = new List<ReceiptDetailHistoryEditDTO>();//初始化
                            foreach (ReceiptDetailEditDTO detail in receiptEditDTO.ReceiptDetailList)
                            {
                                if (string.IsNullOrEmpty(detail.SKU_OWNER_ID))
                                {
                                    throw new Exception(C.R("BaseInfoService_000282"));
                                }
                                ReceiptDetailHistoryEditDTO historyinfo = new ReceiptDetailHistoryEditDTO();
                                //将detail中的数据赋值给historyinfo
                                WmsAutoMapper.Mapper.Map(detail, historyinfo);
                                // Expected quantity becomes received quantity, as in
                                // BuildReceiptChargeByEntity.
                                historyinfo.RECEIVED_QTY = detail.EXPECTED_QTY;  // 1->5 预期数量放进实收数量中
                                receiptEditDTO.ReceiptDetailHistoryList.Add(historyinfo);
                            }
                        }

                        chargeParam.objBillingEntityDB = receiptEditDTO;
                        chargeParam.TableName = "RECEIPT,RECEIPT_DETAIL,RECEIPT_UDF,RECEIPT_DETAIL_HISTORY,RECEIPT_TRANSPORT,PUTAWAY_DETAIL,PUTAWAY_TASK_DETAIL,QC_DETAIL,QC_DETAIL_HISTORY,v_receipt_list,v_receipt_detail_list,v_receipt_detail_history";//需要进行判断东八时区处理
                        result.LogContent = billingservice.BuildReceiptCharge(tmpunity, receiptEditDTO, chargeParam);
                        result.TotalCharge = chargeParam.TOTAL_CONTRACT_CHARGE;
                        result.PaymentMode = chargeParam.PaymentMode;
                    }
                    else if (type == "shipping")
                    {
                        if (shippingEditDTO.ShippingOrderDetailList != null && shippingEditDTO.ShippingOrderDetailList.Count > 0)
                        {
                            shippingEditDTO.ShippingPickDetailList = new List<ShippingPickDetailEditDTO>();//初始化
                            foreach (ShippingOrderDetailEditDTO detail in shippingEditDTO.ShippingOrderDetailList)
                            {
                                if (string.IsNullOrEmpty(detail.SKU_OWNER_ID))
                                {
                                    throw new Exception(C.R("BaseInfoService_000284"));
                                }
                                ShippingPickDetailEditDTO pickinfo = new ShippingPickDetailEditDTO();
                                //将detail中的数据赋值给pickinfo
                                WmsAutoMapper.Mapper.Map(detail, pickinfo);
                                // Original quantity becomes allocated quantity, as in
                                // BuildShippingOrderChargeByEntity.
                                pickinfo.ALLOCATED_QTY = detail.ORIGINAL_QTY;  // 1->5 预期数量放进实收数量中
                                shippingEditDTO.ShippingPickDetailList.Add(pickinfo);
                            }
                        }

                        chargeParam.objBillingEntityDB = shippingEditDTO;
                        chargeParam.TableName = "SHIPPING_ORDER,SHIPPING_ORDER_DETAIL,SHIPPING_UDF,SHIPPING_PICK_DETAIL,SHIPPING_TRANSPORT,SHIPPING_DETAIL_HISTORY,v_shipping_list,v_shipping_detail_list,v_shipping_pick_list,v_shipping_detail_history";//需要进行判断东八时区处理
                        result.LogContent = billingservice.BuildShippingOrderCharge(tmpunity, shippingEditDTO, chargeParam);
                        result.TotalCharge = chargeParam.TOTAL_CONTRACT_CHARGE;
                        result.PaymentMode = chargeParam.PaymentMode;
                    }
                    else if (type == "otransfer")
                    {
                        if (otransferEditDTO.detailList != null && otransferEditDTO.detailList.Count > 0)
                        {
                            otransferEditDTO.OtransferPickdetailList = new List<InvOtransferOpickDetailQueryDTO>();//初始化
                            foreach (InvOtransferDetailEditDTO detail in otransferEditDTO.detailList)
                            {
                                InvOtransferOpickDetailQueryDTO pickinfo = new InvOtransferOpickDetailQueryDTO();
                                pickinfo.OWNER_ID = detail.OWNER_ID;
                                pickinfo.SKU_ID = detail.SKU_ID;
                                pickinfo.TO_OWNER_ID = detail.TO_OWNER_ID;
                                pickinfo.TO_SKU_ID = detail.TO_SKU_ID;
                                // A null quantity becomes 0 here as well.
                                pickinfo.OTRANSFER_QTY = Convert.ToDecimal(detail.OTRANSFER_QTY);
                                pickinfo.SKU_OWNER_ID = detail.SKU_OWNER_ID;
                                otransferEditDTO.OtransferPickdetailList.Add(pickinfo);
                            }
                        }

                        chargeParam.objBillingEntityDB = otransferEditDTO;
                        chargeParam.TableName = "INV_OTRANSFER,INV_OTRANSFER_DETAIL,INV_OTRANSFER_OPICK_DETAIL";//需要进行判断东八时区处理
                        result.LogContent = billingservice.BuildInvOtransferCharge(tmpunity, otransferEditDTO, chargeParam);
                        result.TotalCharge = chargeParam.TOTAL_CONTRACT_CHARGE;
                        result.PaymentMode = chargeParam.PaymentMode;
                        // Needs a non-null detailList; otherwise the exception is caught below and
                        // reported through ErrorMsg.
                        result.InvOtransfer = JsonConvert.JsonSerializer(new
                        {
                            OTR_UDF7 = otransferEditDTO.OTR_UDF7,
                            detail = otransferEditDTO.detailList.Select(n => new
                            {
                                LINE_ID = n.LINE_ID,
                                OTRD_UDF8 = n.OTRD_UDF8,
                                OTRD_UDF9 = n.OTRD_UDF9
                            }).ToList()
                        }, false);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are never rethrown here, so callers must check ErrorMsg. LogContent
                    // and PaymentMode may then be unset, and TotalCharge stays 0 if the failure
                    // came before it was assigned.
                    result.ErrorMsg = ex.Message;
                    CommonMethod.InsertTxt(C.R("BaseInfoService_000287：") + JsonConvert.JsonSerializer(ex, false), "", true);
                }
            }
            // The result is returned after the child container has been disposed; it holds only
            // plain values copied out of chargeParam.
            return result;
        }
    }
}
