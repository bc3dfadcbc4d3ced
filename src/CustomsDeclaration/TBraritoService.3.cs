/*
 * Works out whether receipts or their detail lines for one SKU are finished, and queues cross-dock
 * distribution messages once they are. SendXDDistributeMessageByUncompleted loads the qualifying
 * detail lines and hands them to a background task. That task groups the lines by SKU and calls
 * SendXDDistributeMessage once per group. Each call writes an event log entry keyed by warehouse
 * and SKU.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using static SCM.WMS7.DTO.DO.TaskDO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary> 
    /// 报关服务接口实现
    /// </summary>
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// Rejects zero and negative quantities, so 0 throws and 0.5 passes.
        /// </summary>
        private void CheckReceivedQty(decimal receivedQty)
        {
            if (receivedQty <= decimal.Zero)
            {
                throw new BusinessException(C.R("收货数量不能小于等于0"));
            }
        }

        public bool IsAllReceived(List<string> receiptIds, string skuId)
        {
            var completedStatus = new int[] { ReceiptStatus.Received, CommonStatus.Closed, CommonStatus.Cancelled }; // 已收货 关闭 取消
            // With no SKU the whole receipt headers are checked, otherwise only that SKU's detail
            // lines.
            if (string.IsNullOrEmpty(skuId))
            {
                // Returns true when no matching row is still outside the received, closed or
                // cancelled states, which includes an empty receiptIds list.
                return !_repo.GetQueryableByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID) && !completedStatus.Contains(n.RECEIPT_STATUS_SC), false).Any();
            }
            return !_repo.GetQueryableByQuery<receipt_detail>(n => receiptIds.Contains(n.RECEIPT_ID) && n.SKU_ID == skuId && !completedStatus.Contains(n.RECEIPT_STATUS_SC), false).Any();
        }

        public void SendXDDistributeMessage(List<string> receiptIds, string skuId)
        {
            IWmsWorkContext unity = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            var userInfo = Utility.GetLoginUser();
            var sessionId = Utility.GetUserSessionID();
            var whGid = CommonMethod.GetWhGid(unity);
            var wh = CommonMethod.GetWh(unity);
            // Uses the warehouse ID, or the warehouse GID when no warehouse is found, joined to
            // the SKU, for example "WH01-SKU9". The result is cut to 32 characters.
            string noRepeatKey = (wh?.WH_ID ?? whGid) + "-" + skuId;
            if (noRepeatKey.Length > 32)
            {
                noRepeatKey = noRepeatKey.Substring(0, 32);
            }
            // The related ID is the first receipt ID in sorted order. First throws if receiptIds
            // is empty.
            MessageTool.SaveEventLog("WMS", "XD自动分货", new { receiptId = receiptIds.Plain(), skuId, wh = whGid }.JsonSerializer(), userInfo, sessionId, noRepeatKey: noRepeatKey, relatedID: receiptIds.OrderBy(n => n).First(), wh: CommonMethod.GetWh(unity));
        }

        public bool HasUnreceivedCompletedDetails(List<string> receiptIds)
        {
            return GetUnreceivedCompletedDetailsSearch(receiptIds).Any();
        }

        public void SendXDDistributeMessageByUncompleted(List<string> receiptIds)
        {
            var list = GetUnreceivedCompletedDetails(receiptIds);
            if (list.Count > 0)
            {
                // Runs in the background under a warehouse-aware task context, receiving the list
                // as its data argument.
                TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), new Action<object, IWmsWorkContext>((object data, IWmsWorkContext taskUnity) =>
                {
                    var details = data as List<SCM.WMS7.DTO.Query.ReceiptDetailQueryDTO>;
                    if (details == null || details.Count == 0)
                    {
                        return;
                    }
                    // Grouping by SKU sends one message per SKU, each covering that SKU's distinct
                    // receipt IDs.
                    var groupDetails = details.GroupBy(n => n.SKU_ID);
                    foreach (var group in groupDetails)
                    {
                        var tmpReceiptIds = group.Select(n => n.RECEIPT_ID).Distinct().ToList();
                        var skuId = group.Key;
                        try
                        {
                            SendXDDistributeMessage(tmpReceiptIds, skuId);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogInfo($"SendXDDistributeMessage失败,receiptId[{tmpReceiptIds.Plain()}]:skuId[{skuId}]" + ex.JsonSerializer());
                        }
                    }
                }), (object)list);
            }
        }

        public void SendReceivingMessage(string receiptId)
        {
            var whGid = CommonMethod.GetWhGid(_unity);
            // Loads the receipt by ID and passes it with the current warehouse GID to the shared
            // inbound helper.
            var receipt = _repo.GetByID<receipt>(receiptId);
            _inboundCommonMethod.SendReceivingMessage(receipt, whGid, false);
        }
    }
}
