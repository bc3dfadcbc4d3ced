/*
 * Receives goods against a receipt one case at a time, and looks up pay and receivable billing
 * statements. The receiving method resolves a unity container and maps an external ID to a receipt
 * ID when needed. It checks the user IDs, then calls the inbound service once for each
 * comma-separated case with its matching quantity. It adds up the quantities that succeed and
 * collects a message for each one that fails. Finally it reads the receipt and its lines back to
 * fill the result's statuses. The two statement queries build optional equality filters, load the
 * matching headers, fetch all their detail lines in one query and attach each header's own lines.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Attributes;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Utility;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SystemServices.FTPService;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.RoleManage;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.CommonDapper;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DistributeOnlyFilterDetail;
using SCM.WMS7.Service.Common.ReceivingFilterDetail;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {




        /// <summary>
        /// Receives one SKU into several cases. Failures do not stop the loop: the result reports
        /// only the successful total, and errmsg gets a JSON list of per-case failures. errmsg is
        /// left untouched when every case succeeds.
        /// </summary>
        public ReceivingResult ReceivingBySKUWithCaseId(string asnid, string skuid, LotAttributeDTO skulot, string tolpnid, string tocaseid, string tolocid, string qty, ReceivingSkuDTO receivingInfo, WHConfigQueryDTO wh, ref string errmsg,
           string externalid = "", List<string> userids = null, List<ReceiptDetailDeclineDTO> declines = null, DistributeOnlyFilterDetailManager filter = null, bool setException = false, ReceiptDetailUdfApiDTO detailudf = null, ReceivingFilterDetailManager receivingFilterDetail = null, LpnEditDTO lpnDto = null, bool isOnKeyReceiving = false, bool IsReturnSkuReceivingInfo = false, List<decimal> Lineids = null, bool isPalletized = true, IWmsWorkContext unity = null, string _syspost = "N")
        {
            ReceivingResult result = new ReceivingResult();
            result.ReceiptID = asnid;
            string message = string.Empty;
            var errlist = new List<string>();
            decimal totalReceivedQty = 0;
            // wh is passed by ref, so this call may replace it, and every later call receives the
            // wh it leaves behind.
            unity = unity ?? UnityTool.GetUnityContainer(ref wh);
            if (string.IsNullOrEmpty(asnid) && !string.IsNullOrEmpty(externalid))
            {
                // The external ID is used only when no receipt ID was given. With no match,
                // FirstOrDefault leaves asnid null. result.ReceiptID already holds the value
                // passed in, not the one looked up here.
                asnid = _inboundInfoService.GetIdByExtID(unity, externalid).FirstOrDefault();
            }
            List<DTOQueryUserInfo> users = new List<DTOQueryUserInfo>();
            // If the user IDs are rejected, errmsg gets the message text followed by the
            // serialized IDs. The result carries only ReceiptID, and nothing is received.
            if (!this.JudgeUserIDS(userids, ref users))
            {
                errmsg = $"{C.R("WebApiService_000042")}{userids.JsonSerializer()}";
                return result;
            }
            var crud = unity.Resolve<CrudRepository<receipt>>();
            var detailcrud = unity.Resolve<CrudRepository<receipt_detail>>();
            List<receipt_detail> details = new List<receipt_detail>();
            if (isOnKeyReceiving)
            {
                details = detailcrud.GetByQuery(q => q.RECEIPT_ID == asnid && q.RECEIPT_STATUS_SC < ReceiptStatus.Received).ToList();
            }


            #region 案件逐個收貨


            // Cases and quantities pair up by position, so qty needs at least as many
            // comma-separated entries as tocaseid. For example, "C1,C2" with "5,3" receives 5 into
            // C1 and 3 into C2.
            var casearr = tocaseid.Split(',');
            var qtyarr = qty.Split(',');
            for (int i = 0; i < casearr.Count(); i++)
            {
                // Convert.ToDecimal throws on text that is not a number, which ends the whole call
                // rather than recording a per-case failure.
                decimal qtynumber = Convert.ToDecimal(qtyarr[i]);
                // qtynumber goes by ref, so the amount added to the total is whatever the inbound
                // service leaves in it. An empty return message means success.
                message = _inboundInfoService.ReceivingForRF(asnid, skuid, null, null, skulot, tolpnid, casearr[i], tolocid, ref qtynumber, unity, wh, false, receivingInfo, declines, filter, setException, detailudf, receivingFilterDetail, lpnDto, isOnKeyReceiving, Lineids, isPalletized, _unitofWork, _syspost);

                if (string.IsNullOrEmpty(message))
                {
                    // In the example above, if both cases succeed the total is 5 + 3 = 8. If C2
                    // fails, it is 5 and errlist holds one entry for C2.
                    totalReceivedQty += qtynumber;
                }
                else
                {
                    errlist.Add($"skuid:{skuid},箱号:{casearr[i]},数量:{qtynumber}收货失败:{message}.");
                }
            }

            // The receipt is read after receiving so the status reflects this call's changes. If
            // it is missing, the result keeps only ReceiptID, though any failures are still
            // reported.
            var receiptmodel = crud.GetByID(asnid);
            if (receiptmodel == null)
            {
                if (errlist.Count() > 0)
                {
                    errmsg = errlist.JsonSerializer();
                }
                return result;
            }
            result.Status = receiptmodel.RECEIPT_STATUS_SC.ToString();
            var service = unity.Resolve<IBaseInfoService>();
            var status = CommonMethod.GetSysCodeDictonary("ReceiptStatus", unity);
            // The display status is looked up by the numeric status text. The raw text is used
            // only when no code dictionary is returned.
            result.ChnStatus = status != null ? status[receiptmodel.RECEIPT_STATUS_SC.ToString()] : receiptmodel.RECEIPT_STATUS_SC.ToString();
            result.TotalReceivedQty = totalReceivedQty;
            var _details = detailcrud.GetByQuery(q => q.RECEIPT_ID == asnid);
            if (_details.Any())
            {
                // Maps each line ID to its current status across all lines of the receipt, not
                // only those touched here. ToDictionary throws if two lines share a LINE_ID. With
                // no lines, DetailStatus is left unset.
                result.DetailStatus = _details.ToDictionary(k => k.LINE_ID, v => v.RECEIPT_STATUS_SC);
            }

            if (errlist.Count() > 0)
            {
                errmsg = errlist.JsonSerializer();
            }
            #endregion


            return result;
        }

            #region 组装收货返回参数
            #endregion



        #region 结算单查询
        /// <summary>
        /// Pay statements are filtered by any non-empty argument. Each filter's field name is the
        /// parameter's own name via nameof, so the names must match the column names.
        /// </summary>
        public List<PayInfoDTOAPI> GetPayStatementListByQuery(string CONTRACT_TYPE, string BILLING_OBJECT_ID, string STATEMENT_ID, int STATEMENT_STATUS)
        {
            var billingpaystatementcrud = unity.Resolve<CrudRepository<billing_pay_statement>>();
            var billingpaystatementdetailcrud = unity.Resolve<CrudRepository<billing_pay_statement_detail>>();
            var orderModels = new List<billing_pay_statement>();
            var result = new List<PayInfoDTOAPI>();
            SearchParameters sp = new SearchParameters();
            if (!string.IsNullOrEmpty(STATEMENT_ID))
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = nameof(STATEMENT_ID),
                    Method = QueryMethod.Equal,
                    Value = STATEMENT_ID
                });
            }
            if (!string.IsNullOrEmpty(CONTRACT_TYPE))
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = nameof(CONTRACT_TYPE),
                    Method = QueryMethod.Equal,
                    Value = CONTRACT_TYPE
                });
            }
            if (!string.IsNullOrEmpty(BILLING_OBJECT_ID))
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = nameof(BILLING_OBJECT_ID),
                    Method = QueryMethod.Equal,
                    Value = BILLING_OBJECT_ID
                });
            }
            // A status of zero or less adds no filter, so statements of every status match.
            if (STATEMENT_STATUS > 0)
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = nameof(STATEMENT_STATUS),
                    Method = QueryMethod.Equal,
                    Value = STATEMENT_STATUS
                });
            }
            // Page settings are left as SearchParameters sets them, unlike the receivable query,
            // which sets its page size explicitly.
            orderModels = billingpaystatementcrud.GetByPage(sp).ToList();
            if (orderModels == null || !orderModels.Any())
            {
                return result;
            }

            // All detail lines for the found headers come back in one query and are mapped once,
            // rather than being queried per header.
            var orderIDs = orderModels.Select(b => b.STATEMENT_ID).ToList();
            var orderdetailModels = billingpaystatementdetailcrud.GetByQuery(rd => orderIDs.Contains(rd.STATEMENT_ID));
            var orderdetailDtos = WmsAutoMapper.Mapper.Map<List<billing_pay_statement_detail>, List<BillingPayStatementDetailAPI>>(orderdetailModels);

            foreach (var item in orderModels)
            {
                PayInfoDTOAPI info = new PayInfoDTOAPI();
                info.billingPay = WmsAutoMapper.Mapper.Map<billing_pay_statement, BillingPayStatementQueryDTOAPI>(item);
                info.billingPayMac = WmsAutoMapper.Mapper.Map<billing_pay_statement, BillingPayStatement>(item);
                // FindAll returns an empty list for a header with no detail lines, so
                // billingPayDetail is never null.
                info.billingPayDetail = orderdetailDtos.FindAll(r => r.STATEMENT_ID == item.STATEMENT_ID);
                result.Add(info);
            }

            return result;
        }

        /// <summary>
        /// Mirrors the pay statement query for receivable statements, with the same optional
        /// filters and a status of zero or less meaning any status.
        /// </summary>
        public List<RecInfoDTOAPI> GetRecStatementListByQuery(string CONTRACT_TYPE, string BILLING_OBJECT_ID, string STATEMENT_ID, int STATEMENT_STATUS)
        {
            var billingrecstatementcrud = unity.Resolve<CrudRepository<billing_rec_statement>>();
            var billingrecstatementdetailcrud = unity.Resolve<CrudRepository<billing_rec_statement_detail>>();
            var orderModels = new List<billing_rec_statement>();
            var result = new List<RecInfoDTOAPI>();
            SearchParameters sp = new SearchParameters();
            if (!string.IsNullOrEmpty(STATEMENT_ID))
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = nameof(STATEMENT_ID),
                    Method = QueryMethod.Equal,
                    Value = STATEMENT_ID
                });
            }
            if (!string.IsNullOrEmpty(CONTRACT_TYPE))
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = nameof(CONTRACT_TYPE),
                    Method = QueryMethod.Equal,
                    Value = CONTRACT_TYPE
                });
            }
            if (!string.IsNullOrEmpty(BILLING_OBJECT_ID))
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = nameof(BILLING_OBJECT_ID),
                    Method = QueryMethod.Equal,
                    Value = BILLING_OBJECT_ID
                });
            }
            if (STATEMENT_STATUS > 0)
            {
                sp.QueryModel.Items.Add(new ConditionItem
                {
                    Field = nameof(STATEMENT_STATUS),
                    Method = QueryMethod.Equal,
                    Value = STATEMENT_STATUS
                });
            }
            // A page size of 99999 lets a single page hold up to that many matching headers.
            sp.PageInfo.PageSize = 99999;
            orderModels = billingrecstatementcrud.GetByPage(sp).ToList();
            if (orderModels == null || !orderModels.Any())
            {
                return result;
            }

            var orderIDs = orderModels.Select(b => b.STATEMENT_ID).ToList();
            var orderdetailModels = billingrecstatementdetailcrud.GetByQuery(rd => orderIDs.Contains(rd.STATEMENT_ID));
            var orderdetailDtos = WmsAutoMapper.Mapper.Map<List<billing_rec_statement_detail>, List<BillingRecStatementDetailAPI>>(orderdetailModels);

            foreach (var item in orderModels)
            {
                RecInfoDTOAPI info = new RecInfoDTOAPI();
                info.billingRec = WmsAutoMapper.Mapper.Map<billing_rec_statement, BillingRecStatementQueryDTOAPI>(item);
                // Each header is mapped twice, into the query view and into the BillingRecMac
                // shape, so callers get both from one row.
                info.billingRecMac = WmsAutoMapper.Mapper.Map<billing_rec_statement, BillingRecMac>(item);
                info.billingRecDetail = orderdetailDtos.FindAll(r => r.STATEMENT_ID == item.STATEMENT_ID);
                result.Add(info);
            }

            return result;
        }
        #endregion
    }
}
