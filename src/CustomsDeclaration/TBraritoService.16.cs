/*
 * Checks how far inbound receipts have been received and emits event messages for cross-docking
 * (XD) distribution, SSCC allocation and receiving. IsAllReceived and the partial-receipt helpers
 * query receipts and receipt details through _repo. SendXDDistributeMessageByUncompleted finds
 * SKUs that are only partly received and loads their detail rows through IReceiptService. It then
 * groups those rows by SKU in a background task and calls SendXDDistributeMessage once per SKU.
 * The warehouse id comes from the current work context or from _unity, and a failure for one SKU
 * is logged without stopping the others.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DBFramework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.InfrastructureCommon;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.TMS7.Model;
using SCM.Contract.WMS7.IService;
using SCM.Model.BaseModels.Repository;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AdjustmentManage;
using SCM.WMS7.Service.Cache;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.WorkQueue;
using SCM.WMS7.Service.Common.XdDistributeSoft;
using SCM.WMS7.Service.CrossDocking;
using SCM.WMS7.Service.External;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出口清关用
    /// </summary>
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// Guard for received quantities: both 0 and -1 throw a BusinessException, so only positive
        /// values pass.
        /// </summary>
        private void CheckReceivedQty(decimal receivedQty)
        {
            if (receivedQty <= 0)
            {
                throw new BusinessException(C.R("收货数量不能小于等于0"));
            }
        }
        /// <summary>
        /// 检查入库单是否都已收货
        /// </summary>
        /// <param name="receiptIds">入库单ID组</param>
        /// <param name="skuId">商品ID,非空则限制条件为商品ID已收满</param>
        /// <returns>是否已收满</returns>
        public bool IsAllReceived(List<string> receiptIds, string skuId)
        {
            // A receipt or detail counts as finished only in one of these three statuses; any
            // other status on a matching row makes the result false.
            var completedStatus = new int[] { ReceiptStatus.Received, CommonStatus.Closed, CommonStatus.Cancelled };
            // With no skuId the whole receipt headers are checked; otherwise only that SKU's
            // detail rows on the given receipts. An empty receiptIds list matches no rows and
            // yields true.
            if (string.IsNullOrEmpty(skuId))
            {
                return !_repo.GetQueryableByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID) && !completedStatus.Contains(n.RECEIPT_STATUS_SC)).Any();
            }
            else
            {
                return !_repo.GetQueryableByQuery<receipt_detail>(n => receiptIds.Contains(n.RECEIPT_ID) && n.SKU_ID == skuId && !completedStatus.Contains(n.RECEIPT_STATUS_SC)).Any();
            }
        }
        /// <summary>
        /// 发送新的XD分货消息。
        /// </summary>
        /// <param name="receiptIds">入库单ID组</param>
        /// <param name="skuId">商品ID</param>
        public void SendXDDistributeMessage(List<string> receiptIds, string skuId)
        {
            var sessionInfo = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();

            var userInfo = Utility.GetLoginUser();
            var userSessionId = Utility.GetUserSessionID();
            var whGid = CommonMethod.GetWhGid(sessionInfo);
            var wh = CommonMethod.GetWh(sessionInfo);
            // Falls back to the warehouse gid when GetWh returns null.
            var whId = wh?.WH_ID ?? whGid;
            var key = whId + "-" + skuId;
            // The event key is capped at 32 characters. For example, a 30-character warehouse id
            // plus "-" plus a 5-character SKU gives 36 characters, cut to 32, which drops the end
            // of the SKU, so two SKUs can end up with the same key.
            if (key.Length > 32)
            {
                key = key.Substring(0, 32);
            }
            // The receipt reference passed here is the first id in sorted order, and First throws
            // when receiptIds is empty.
            MessageTool.SaveEventLog("WMS", "XD自动分货", new { receiptIds = receiptIds.Plain(), skuId, whGid = whGid }.JsonSerializer(), userInfo, userSessionId, null, null, key, receiptIds.OrderBy(n => n).First(), wh);
        }
        private List<ReceiptDetailQueryDTO> GetUnreceivedCompletedDetails(List<string> receiptIds)
        {
            // The SKU query runs here. If no SKU is partly received, an empty list is returned and
            // the receipt service is never resolved.
            string[] skuIdArray = GetUnreceivedCompletedDetailsSearch(receiptIds).ToArray();
            if (skuIdArray.Length == 0)
            {
                return new List<ReceiptDetailQueryDTO>();
            }
            var receiptService = _unity.Resolve<IReceiptService>();
            // The two filters select every detail row of the partly received SKUs on the given
            // receipts, which includes rows of those SKUs that are already fully received.
            var searchParams = CommonMethod.BuildSearchParameters(9999, new ConditionItem[]
                {
                    new ConditionItem
                    {
                        Field="RECEIPT_ID",
                        Method=QueryMethod.Contain,
                        Value=receiptIds.ToArray()
                    },
                    new ConditionItem
                    {
                        Field="SKU_ID",
                        Method=QueryMethod.Contain,
                        Value=skuIdArray
                    },
                });
            var details = receiptService.SearchReceiptDetail(searchParams);
            return details;
        }
        private IQueryable<string> GetUnreceivedCompletedDetailsSearch(List<string> receiptIds) {
            // Sums expected and received quantities per SKU across all the given receipts and
            // keeps SKUs with 0 < received < expected. For example, with expected 10+5 and
            // received 8+0, the totals are 8 against 15, so the SKU is kept. A SKU with nothing
            // received, or with 15 of 15 received, is dropped. The query is returned without being
            // run.
            var skuIdArray = _repo.GetQueryableByQuery<receipt_detail>(n => receiptIds.Contains(n.RECEIPT_ID)).AsNoTracking().GroupBy(n => n.SKU_ID).Select(n => new { SKU_ID = n.Key, EXPECTED_QTY = n.Sum(m => m.EXPECTED_QTY), RECEIVED_QTY = n.Sum(m => m.RECEIVED_QTY) }).Where(n => n.RECEIVED_QTY > 0 && n.RECEIVED_QTY < n.EXPECTED_QTY).Select(n => n.SKU_ID);
            return skuIdArray;
        }
        /// <summary>
        /// 是否有未收完的入库单明细
        /// </summary>
        /// <param name="receiptIds"></param>
        /// <returns></returns>
        public bool HasUnreceivedCompletedDetails(List<string> receiptIds)
        {
            // Runs the grouped query as a database existence check without loading the SKUs.
            return GetUnreceivedCompletedDetailsSearch(receiptIds).Any();
        }
        /// <summary>
        /// 发送未收完明细强制XD分货检查消息
        /// </summary>
        /// <param name="receiptIds">入库单ID组</param>
        public void SendXDDistributeMessageByUncompleted(List<string> receiptIds)
        {
            var details = this.GetUnreceivedCompletedDetails(receiptIds);
            if (details.Count > 0)
            {
                // The details are passed in as the task state, so the caller returns before any
                // message is sent.
                new TaskContextWithWh(_unity).RunAsync((d, taskUnity) =>
                {
                    var arr = d as List<ReceiptDetailQueryDTO>;
                    if (arr == null || arr.Count == 0)
                    {
                        return;
                    }
                    foreach (var data in arr.GroupBy(n => n.SKU_ID))
                    {
                        // Each SKU message lists only the distinct receipts that contain that SKU.
                        var skuReceiptIds = data.Select(n => n.RECEIPT_ID).Distinct().ToList();
                        var skuId = data.Key;
                        try
                        {
                            SendXDDistributeMessage(skuReceiptIds, skuId);
                        }
                        catch (Exception fex)
                        {
                            // The error is logged and the loop moves on to the next SKU.
                            LogEx.LogInfo("SendXDDistributeMessage失败,receiptId[" + skuReceiptIds.Plain() + "]:skuId[" + skuId + "]" + fex.JsonSerializer());
                        }
                    }
                }, details);
            }
        }
        /// <summary>
        /// 发送SSCC分配消息
        /// </summary>
        /// <param name="receiptId">入库单ID</param>
        /// <param name="SSCC">SSCC</param>
        public void SendSSCCAllocateMessage(string receiptId, List<string> SSCC)
        {
            var whGid = CommonMethod.GetWhGid(_unity);
            // Sends one event per SSCC, using the SSCC as the message key, and an empty list sends
            // nothing.
            foreach (var sscc in SSCC) {
                _unity.Resolve<MessageTool>().SendEventMessage("SSCC自动分配", new { receiptId, sscc, whGid }, sscc);
            }
        }
        /// <summary>
        /// 发送收货消息
        /// </summary>
        /// <param name="receiptId"></param>
        public void SendReceivingMessage(string receiptId)
        {
            var whGid = CommonMethod.GetWhGid(_unity);
            // Loads the receipt by id and passes it to the shared inbound receiving-message
            // sender.
            var receipt = _repo.GetByID<receipt>(receiptId);
            _inboundCommonMethod.SendReceivingMessage(receipt, whGid, false,null,null);
        }
    }
}
