/*
 * Handles three service operations: receiving goods against an inbound notice without a unit of
 * measure, and building payment-statement and receipt-statement bundles. ReceivingBySKUWithoutUom
 * picks a container, can look up the notice ID from an external delivery ID, and checks the
 * receiving users. It then passes the real receiving work to _inboundInfoService.ReceivingForRF,
 * re-reads the notice and its lines to fill the result, and records user performance. The two
 * statement queries share one shape: load one page of headers, load each child set in one
 * Contains-filtered query, then group the children in memory per header. Receiving failures come
 * back through errmsg with a partly filled result.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.Repository.Interfaces.WorkContextFactory;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.MessageQueue;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.ExtendModel;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel.Channels;
using Unity;
using Unity.Lifetime;
using Quantum.FrameWorkCore;
using System.Transactions;
using System.Linq.Expressions;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum.Common.Enum;
using SCM.WMS7.Service.Common.DistributeOnlyFilterDetail;
using SCM.Configration.DTO.DTO;
using StackExchange.Profiling;
using WCS.WMS.Interface.DTO.Message;
using WCS.WMS.Interface.DTO.Data;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.DTO.Edit;
using SCM.WMS7.Contract.Repository.UnitOfWork;
using SCM.WMS7.Service.Common.ReceivingFilterDetail;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Api;
using BillInfoDTO;
using SCM.WMS7.DTO.Edit.Common;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 基础服务-无UOM收货
        /// </summary>
        /// <param name="asnid"></param>
        /// <param name="skuid"></param>
        /// <param name="skulot"></param>
        /// <param name="tolpnid"></param>
        /// <param name="tocaseid"></param>
        /// <param name="tolocid"></param>
        /// <param name="qty">基本件数量</param>
        /// <param name="errmsg"></param>
        /// <param name="externalid">外部送货单id</param>
        /// <param name="userids">收货人IDS</param> 
        /// <returns></returns>
        public ReceivingResult ReceivingBySKUWithoutUom(string asnid, string skuid, LotAttributeDTO skulot, string tolpnid, string tocaseid, string tolocid, decimal qty, SCM.WMS7.DTO.Api.ReceivingSkuDTO receivingInfo, WHConfigQueryDTO wh, ref string errmsg, string externalid = "", List<string> userids = null, List<ReceiptDetailDeclineDTO> declines = null, DistributeOnlyFilterDetailManager filter = null,bool setException=false,
            ReceiptDetailUdfApiDTO detailudf = null, Service.Common.ReceivingFilterDetail.ReceivingFilterDetailManager receivingFilterDetail = null, LpnEditDTO lpnDto=null, bool isOnKeyReceiving=false, bool IsReturnSkuReceivingInfo = false, List<decimal> Lineids=null,bool isPalletized=true, IWmsWorkContext unity = null, UDFSettingDTO udfSettingDto = null)
        {
            ReceivingResult result = new ReceivingResult();
            // ReceiptID is set before any external-ID lookup, so when asnid starts empty and is
            // found from externalid, ReceiptID keeps the original empty value.
            result.ReceiptID = asnid;
            string returnmsg = string.Empty;//返回值
            // qty is passed by ref to ReceivingForRF and may come back changed, so tmpqty keeps
            // the requested amount for the single-SKU performance record. TotalReceivedQty uses
            // the value returned by the call.
            decimal tmpqty = qty;//原始收货数量,当数量被减为0的时候，这个值会更改。
            //解析unity
            unity = unity == null ? UnityTool.GetUnityContainer(ref wh) : unity;
            // 如果入库通知单id为空，且外部送货单id有值，则根据外部送货单ID查询入库通知单ID
            if (string.IsNullOrEmpty(asnid) && !string.IsNullOrEmpty(externalid))
            {
                // 查询外部ID
                asnid = _inboundInfoService.GetIdByExtID(unity, externalid).FirstOrDefault();
            }
            // 纳入用户统计
            List<DTOQueryUserInfo> userList = new List<DTOQueryUserInfo>();
            // JudgeUserIDS fills userList through its ref argument; on failure the result returns
            // with only ReceiptID set, and errmsg carries the user IDs serialized as JSON.
            if (!JudgeUserIDS(userids, ref userList))
            {
                errmsg = C.R("WebApiService_000042") +  userids.JsonSerializer();
                return result;
            }
            //入库通知单查询基础仓储
            var receipt = unity.Resolve<CrudRepository<receipt>>();
            var receiptDetail = unity.Resolve<CrudRepository<receipt_detail>>();
            var receiptDetails = new List<receipt_detail>();

            // The open lines are read before ReceivingForRF runs. The query filters on status
            // below Received, so running it after receiving could return a different set of lines.
            if (isOnKeyReceiving)
            {
                receiptDetails = receiptDetail.GetByQuery(q => q.RECEIPT_ID == asnid && q.RECEIPT_STATUS_SC < DTO.Enum.ReceiptStatus.Received).ToList();
            }
            // Receiving itself happens here with the resolved container; a non-empty return string
            // is treated as an error message, and qty may be updated by reference.
            returnmsg = _inboundInfoService.ReceivingForRF(asnid, skuid, null, null, skulot, tolpnid, tocaseid, tolocid, ref qty, unity, wh, false, receivingInfo, declines, filter,setException,detailudf,receivingFilterDetail,lpnDto, isOnKeyReceiving, Lineids, isPalletized, _unitofWork, udfSettingDto:udfSettingDto);
            if (!string.IsNullOrEmpty(returnmsg))
            {
                // On error the result carries only ReceiptID, and no status, detail map or
                // performance rows are produced.
                errmsg = returnmsg; return result;
            }

            // The header is read again after receiving so that Status reflects what ReceivingForRF
            // wrote; asnid may be the ID found from externalid.
            var receiptmodel = receipt.GetByID(asnid);

            result.Status = receiptmodel.RECEIPT_STATUS_SC.ToString();

            IBaseInfoService service = unity.Resolve<IBaseInfoService>();
            Dictionary<string, string> list = CommonMethod.GetSysCodeDictonary("ReceiptStatus", unity, null);
            // The ReceiptStatus system-code dictionary is keyed by the numeric status as a string,
            // and its value becomes the display status. When no dictionary comes back, the raw
            // status string is used instead. If the dictionary is present but lacks the key, the
            // indexer throws KeyNotFoundException.
            result.ChnStatus = list != null ? list[receiptmodel.RECEIPT_STATUS_SC.ToString()] : receiptmodel.RECEIPT_STATUS_SC.ToString();

            // This is the quantity after ReceivingForRF, not the requested amount kept in tmpqty.
            result.TotalReceivedQty = qty;

            // All lines of the notice are read here, whatever their status, unlike the one-key
            // snapshot taken earlier.
            var detailList = receiptDetail.GetByQuery(q => q.RECEIPT_ID == asnid);
            if (detailList.Any())
            {
                // DetailStatus stays unset when the notice has no lines; ToDictionary throws if
                // two lines share a LINE_ID.
                result.DetailStatus = detailList.ToDictionary(k => k.LINE_ID, v => v.RECEIPT_STATUS_SC);
            }

            //插入用户表现
            if (userList.Count > 0)
            {
                // Performance rows are written after receiving has already succeeded, so failures
                // here are only logged and the receiving result is still returned.
                try
                {
                    if (isOnKeyReceiving)
                    {
                        // In one-key mode a performance row is written for each line captured
                        // before receiving. The line's expected quantity is used, and a null
                        // expected quantity counts as 0.
                        foreach (receipt_detail rd in receiptDetails)
                        {
                            // The line's SKU value is passed through the barcode-to-SKU lookup
                            // with the notice owner before it is recorded.
                            string orgskuid = CommonMethod.GetSkuIDBySkuBarcode("IN", asnid, receiptmodel.OWNER_ID, rd.SKU_ID, unity);
                            InsertUserPerformance(userList, asnid, receiptmodel.EXTERNAL_RECEIPT_ID, receiptmodel.OWNER_ID,
                                        orgskuid, "20", "IN", "RF", rd.EXPECTED_QTY ?? 0, unity);
                        }
                    }
                    else
                    {
                        // In single-SKU mode one performance row is written, using the requested
                        // quantity kept in tmpqty.
                        string orgskuid = CommonMethod.GetSkuIDBySkuBarcode("IN", asnid, receiptmodel.OWNER_ID, skuid, unity);
                        InsertUserPerformance(userList, asnid, receiptmodel.EXTERNAL_RECEIPT_ID, receiptmodel.OWNER_ID,
                                                orgskuid, "20", "IN", "RF", tmpqty, unity);
                    }
                }
                catch (Exception ex)
                {
                    LogEx.LogInfo(C.R("WebApiService_000043") + ex.Message);
                }
            }

            //自动生成LPN后，返回实收状态
            if (receivingInfo.AutoGenLpn)
            {
                //逐一SKU收货 
                if (IsReturnSkuReceivingInfo && !string.IsNullOrEmpty(skuid))
                {
                    //是否未全收
                    var isReceived = (receiptmodel.RECEIPT_STATUS_SC == DTO.Enum.ReceiptStatus.Received);
                    // When the header is not fully received, the SKU still counts as received if
                    // none of its lines on this notice is in another status. For example, lines A
                    // Received and B PartReceived for the same SKU give false.
                    if (!isReceived)
                    {
                        isReceived = !unity.Resolve<CrudRepository<receipt_detail>>().GetByQuery(n => n.RECEIPT_ID == receiptmodel.RECEIPT_ID && n.SKU_ID == skuid && n.RECEIPT_STATUS_SC != DTO.Enum.ReceiptStatus.Received).Any();
                    }
                    receivingInfo.IsReceived = isReceived;
                }
                // ReceivingInfo is only attached when AutoGenLpn is set; otherwise it stays unset
                // on the result. IsReceived is only filled when IsReturnSkuReceivingInfo is set
                // and a SKU is given.
                result.ReceivingInfo = receivingInfo;
            }
            return result;
        }

        /// <summary>
        /// 获取付款单信息 
        /// </summary>
        /// isQueryStatementStatus:是否返查订单状态信息
        /// isQueryBillingPayable:是否返查应付管理信息
        public List<PayInfoDTOAPINew> GetPayStatementListByQuery(SearchParameters search, bool isQueryStatementStatus, bool isQueryBillingPayable)
        {
            // Unlike the receiving method, this query uses the class-level unity container rather
            // than one passed in or resolved per warehouse.
            var billingPayStatementService = unity.Resolve<CrudRepository<billing_pay_statement>>();
            var billingPayStatementDetailService = unity.Resolve<CrudRepository<billing_pay_statement_detail>>();

            List<billing_pay_statement> Billings = new List<billing_pay_statement>();
            List<PayInfoDTOAPINew> PayInfos = new List<PayInfoDTOAPINew>();

            // A null search becomes default parameters, so the query still runs with whatever
            // defaults SearchParameters carries.
            if (search == null) search = new SearchParameters();


            //9999不进行换算
            search.PageInfo.PageSize = 9999;
            // PageSize is overwritten to 9999, so at most 9999 headers come back from the
            // requested page, whatever size the caller asked for.
            Billings = billingPayStatementService.GetByPage(search).ToList();
            // With no headers the empty list returns at once, and no child queries run.
            if (Billings == null || !Billings.Any())
            {
                return PayInfos;
            }
            // These statement IDs drive each later batch query through Contains, so the children
            // of all headers load in one query per table.
            List<string> orderIDs = Billings.Select(b => b.STATEMENT_ID).ToList();

            //付款单明细
            var billPayStatementDetail = billingPayStatementDetailService.GetByQuery(rd => orderIDs.Contains(rd.STATEMENT_ID), true, false);
            // Details for all headers are mapped once here and split per header inside the loop.
            var billingPay = WmsAutoMapper.Mapper.Map<List<billing_pay_statement_detail>, List<BillingPayStatementDetailAPI>>(billPayStatementDetail);
            List<BillingPayStatementStatusQueryDTO> orderStatusInfo = new List<BillingPayStatementStatusQueryDTO>();
            List<BillingPayableQueryDTO> billingPayables = new List<BillingPayableQueryDTO>();
            List<BillingPayableDetailQueryDTO> billingPayableDetails = new List<BillingPayableDetailQueryDTO>();
            // Status rows are linked by ORDER_ID to STATEMENT_ID and sorted by SEQ_NO, so each
            // header's FindAll result keeps that sequence. When the flag is off, the list stays
            // empty and every header gets an empty status list.
            if (isQueryStatementStatus)
            {
                //订单状态信息
                var billingPayStatementStatus = unity.Resolve<CrudRepository<billing_pay_statement_status>>()
                .GetQueryableByQuery(n => orderIDs.Contains(n.ORDER_ID), false).OrderBy(n => n.SEQ_NO).ToList();
                orderStatusInfo = WmsAutoMapper.Mapper.Map<List<billing_pay_statement_status>, List<BillingPayStatementStatusQueryDTO>>(billingPayStatementStatus);
            }

            // Payable IDs come from the details of all headers; duplicates in the list do not
            // change the Contains filter. When the flag is off, both payable lists stay empty.
            if (isQueryBillingPayable)
            {
                //应付管理
                List<string> payable_ids = billPayStatementDetail.Select(b => b.PAYABLE_ID).ToList();
                var tmpBillPay = unity.Resolve<CrudRepository<billing_payable>>()
                     .GetQueryableByQuery(n => payable_ids.Contains(n.PAYABLE_ID), false).ToList();
                billingPayables = WmsAutoMapper.Mapper.Map<List<billing_payable>, List<BillingPayableQueryDTO>>(tmpBillPay);
                //应付明细
                var tmpBillPayableDetail = unity.Resolve<CrudRepository<billing_payable_detail>>()
                  .GetQueryableByQuery(n => payable_ids.Contains(n.PAYABLE_ID), false).ToList();
                billingPayableDetails = WmsAutoMapper.Mapper.Map<List<billing_payable_detail>, List<BillingPayableDetailQueryDTO>>(tmpBillPayableDetail);
            }

            // Each header collects its details by STATEMENT_ID, its status rows by ORDER_ID, and
            // its payables and payable details through the PAYABLE_IDs on its own details.
            foreach (var item in Billings)
            {
                var mac = new PayInfoDTOAPINew();
                // The same header is mapped twice, into the API query shape and into the
                // BillingPayStatement shape, and both go out on the bundle.
                mac.billingPay = WmsAutoMapper.Mapper.Map<billing_pay_statement, BillingPayStatementQueryDTOAPI>(item);
                mac.billingPayMac = WmsAutoMapper.Mapper.Map<billing_pay_statement, BillingPayStatement>(item);
                mac.billingPayDetail = billingPay.FindAll(r => r.STATEMENT_ID == item.STATEMENT_ID);
                mac.billingPayStatus = orderStatusInfo.FindAll(x => x.ORDER_ID == item.STATEMENT_ID);

                var detail_ids = mac.billingPayDetail.Select(b => b.PAYABLE_ID).ToList();
                // For example, a header whose details point at P1 and P2 gets payables P1 and P2
                // and every detail row of those two payables.
                mac.billingPayable = billingPayables.FindAll(x => detail_ids.Contains(x.PAYABLE_ID));
                mac.billingPayableDetail = billingPayableDetails.FindAll(x => detail_ids.Contains(x.PAYABLE_ID));
                PayInfos.Add(mac);

            }
            return PayInfos;
        }
        
        /// <summary>
        /// 获取收款单信息 
        /// </summary>
        /// isQueryStatementStatus:是否返查订单状态信息
        /// isQueryBillingReceivable:是否返查应收管理信息
        public List<RecInfoDTOAPINew> GetRecStatementListByQuery(SearchParameters search, bool isQueryStatementStatus, bool isQueryBillingReceivable)
        {
            // Mirrors the payment query with receipt statements and receivables: same 9999 page
            // size, same batch loading and same per-header grouping.
            var billingRecStatementService = unity.Resolve<CrudRepository<billing_rec_statement>>();
            var billingRecStatementDetailService = unity.Resolve<CrudRepository<billing_rec_statement_detail>>();

            List<billing_rec_statement> Billings = new List<billing_rec_statement>();
            List<RecInfoDTOAPINew> RecInfos = new List<RecInfoDTOAPINew>();

            if (search == null) search = new SearchParameters();


            //9999不进行换算
            search.PageInfo.PageSize = 9999;
            // The page index still comes from search; only the page size is forced to 9999.
            Billings = billingRecStatementService.GetByPage(search).ToList();
            if (Billings == null || !Billings.Any())
            {
                return RecInfos;
            }
            List<string> orderIDs = Billings.Select(b => b.STATEMENT_ID).ToList();
            //收款单明细
            var billRecStatementDetail = billingRecStatementDetailService.GetByQuery(rd => orderIDs.Contains(rd.STATEMENT_ID), true, false);
            // Receipt-statement details for all headers are mapped once and later split by
            // STATEMENT_ID.
            var billingRec = WmsAutoMapper.Mapper.Map<List<billing_rec_statement_detail>, List<BillingRecStatementDetailAPI>>(billRecStatementDetail);
            List<BillingRecStatementStatusQueryDTO> orderStatusInfo = new List<BillingRecStatementStatusQueryDTO>();
            List<BillingReceivableQueryDTO> billingReceivables = new List<BillingReceivableQueryDTO>();
            List<BillingReceivableDetailQueryDTO> billingReceivableDetails = new List<BillingReceivableDetailQueryDTO>();

            // Status rows are sorted by SEQ_NO and linked by ORDER_ID to each header's
            // STATEMENT_ID; when the flag is off, each header gets an empty status list.
            if (isQueryStatementStatus)
            {
                //订单状态信息
                var billingRecStatementStatus = unity.Resolve<CrudRepository<billing_rec_statement_status>>()
                .GetQueryableByQuery(n => orderIDs.Contains(n.ORDER_ID), false).OrderBy(n => n.SEQ_NO).ToList();
                orderStatusInfo = WmsAutoMapper.Mapper.Map<List<billing_rec_statement_status>, List<BillingRecStatementStatusQueryDTO>>(billingRecStatementStatus);
            }

            // Receivable IDs are taken from every loaded detail, so receivables and their details
            // load in one query each. When the flag is off, both lists stay empty.
            if (isQueryBillingReceivable)
            {
                //应收管理
                List<string> receivable_ids = billRecStatementDetail.Select(b => b.RECEIVABLE_ID).ToList();
                var tmpBillRec = unity.Resolve<CrudRepository<billing_receivable>>()
                     .GetQueryableByQuery(n => receivable_ids.Contains(n.RECEIVABLE_ID), false).ToList();
                billingReceivables = WmsAutoMapper.Mapper.Map<List<billing_receivable>, List<BillingReceivableQueryDTO>>(tmpBillRec);
                //应收明细
                var tmpBillRecDetail = unity.Resolve<CrudRepository<billing_receivable_detail>>()
                  .GetQueryableByQuery(n => receivable_ids.Contains(n.RECEIVABLE_ID), false).ToList();
                billingReceivableDetails = WmsAutoMapper.Mapper.Map<List<billing_receivable_detail>, List<BillingReceivableDetailQueryDTO>>(tmpBillRecDetail);
            }

            foreach (var item in Billings)
            {
                var mac = new RecInfoDTOAPINew();
                mac.billingRec = WmsAutoMapper.Mapper.Map<billing_rec_statement, BillingRecStatementQueryDTOAPI>(item);
                // The header is mapped twice, into the API query shape and into the BillingRecMac
                // shape.
                mac.billingRecMac = WmsAutoMapper.Mapper.Map<billing_rec_statement, BillingRecMac>(item);
                mac.billingRecDetail = billingRec.FindAll(r => r.STATEMENT_ID == item.STATEMENT_ID);
                mac.billingRecStatus = orderStatusInfo.FindAll(x => x.ORDER_ID == item.STATEMENT_ID);

                var detail_ids = mac.billingRecDetail.Select(b => b.RECEIVABLE_ID).ToList();
                // Receivables and their detail rows reach a header only through the RECEIVABLE_IDs
                // on that header's own details.
                mac.billingReceivable = billingReceivables.FindAll(x => detail_ids.Contains(x.RECEIVABLE_ID));
                mac.billingReceivableDetail = billingReceivableDetails.FindAll(x => detail_ids.Contains(x.RECEIVABLE_ID));
                RecInfos.Add(mac);
            }

            // One bundle is returned for each loaded header, in the order the page query gave.
            return RecInfos;
        }
    }
}
