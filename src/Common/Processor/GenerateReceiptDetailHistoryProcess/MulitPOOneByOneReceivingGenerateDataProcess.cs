/*
 * Receives one quantity against several receipts for the same request, filling them in order.
 * PrepareDate loads all the receipts into the shared cache and keeps their lines, which GetDetails
 * then returns to the base class. CalcReceivedQty first lets the base split the quantity over open
 * lines, with excess onto the last line forbidden. Whatever remains is spread receipt by receipt,
 * up to each receipt's excess allowance from the SKU validation rule provider. Quantity that fits
 * nowhere raises an error.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Paging.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.SearchQuery;
using SCM.WMS7.CodeQuery.NamingQuery;
using SCM.WMS7.Common.DataQuery;
using SCM.WMS7.Common.DTORound;
using SCM.WMS7.Common.ExpressionCommon;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QuickSearch;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.IDataAccess.BaseRep;
using SCM.WMS7.IDataAccess.IRepository;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.HardwareInterface.Model;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Lux;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Query;
using SCM.WMS7.Service.Common.RuleProvide;
using SCM.WMS7.Service.Common.SPI;
using SCM.WMS7.Service.Common.Trace;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess
{
    using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;

    /// <summary>
    /// 多预期单顺序收货
    /// </summary>
    public class MulitPOOneByOneReceivingGenerateDataProcess : DefaultReceivingGenerateDataProcess
    {
        private ISkuValidationInRuleProvide ruleProvide;
        /// <summary>
        /// Lines of all receipts loaded by PrepareDate; while it is null, GetDetails returns an
        /// empty list.
        /// </summary>
        private List<receipt_detail> details;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="processor"></param>
        /// <param name="relatedData"></param>
        /// <param name="ruleProvide"></param>
        public MulitPOOneByOneReceivingGenerateDataProcess(
            IWmsWorkContext unity,
            ReceivingProcessor processor,
            CacheReceiptRelatedData relatedData,
            ISkuValidationInRuleProvide ruleProvide) : base(unity, processor, relatedData)
        {
            this.ruleProvide = ruleProvide;
        }

        /// <summary>
        /// 预装载数据
        /// </summary>
        /// <param name="receiptIds"></param>
        public void PrepareDate(List<string> receiptIds)
        {
            details = new List<receipt_detail>();
            // The cache fills the given lists, but only the detail list is kept here; PrepareDate
            // must run before GetProcessData, or no lines are seen.
            receiptCache.Fill(receiptIds, new List<receipt>(), null, new List<receipt_trade_partner>(), new List<receipt_transport>(), new List<receipt_udf>(), new List<receipt_process>(), new List<receipt_process_list>(), details, null);
        }


        /// <summary>
        /// 获取预期收货明细
        /// </summary>
        protected override List<receipt_detail> GetDetails()
        {
            return details ?? new List<receipt_detail>();
        }

        /// <summary>
        /// 计算预期收货明细和其收货数量的Map
        /// </summary>
        /// <returns></returns>
        protected override Dictionary<receipt_detail, decimal> CalcReceivedQty()
        {
            // Stops the base from piling excess onto one line, so the loop below can spread it
            // across receipts instead.
            ProhibitExecced();
            Dictionary<receipt_detail, decimal> receivedQtyMap = base.CalcReceivedQty();
            var currentqty = receivedQtyMap.Values.Sum();
            // The base split already placed the whole quantity within the open amounts.
            if (currentqty >= totalReceivedQty)
            {
                return receivedQtyMap;
            }
            var surplusQty = totalReceivedQty - currentqty;
            var allDetails = GetDetails();
            if (allDetails.Count == 0)
            {
                return receivedQtyMap;
            }
            var groupByPODetails = allDetails.GroupBy(n => n.RECEIPT_ID);
            var first = allDetails.First();
            // The rule provider is set up once with the first line's owner and SKU, using the
            // owner when SKU_OWNER_ID is null, and then again per receipt through InitOrder.
            ruleProvide.InitSku(first.OWNER_ID, first.SKU_ID, first.SKU_OWNER_ID ?? first.OWNER_ID);
            foreach (var orderDetail in groupByPODetails)
            {
                var expect = orderDetail.Sum(n => n.EXPECTED_QTY.GetValueOrDefault());
                var received = orderDetail.Sum(n => n.RECEIVED_QTY.GetValueOrDefault() + (isIncludeRejectedQty ? n.REJECTED_QTY.GetValueOrDefault() : 0M));

                // The amount already received beyond expected on this receipt, floored at zero.
                var currentReceived = received - expect;
                if (currentReceived < 0)
                {
                    currentReceived = 0;
                }
                var key = orderDetail.Key;
                ruleProvide.InitOrder(key);
                // The room left for excess on this receipt is the allowance from GetExcessQty
                // minus what is already over. For example, expected 10, received 12 and an
                // allowance of 5 leave 3. With 4 still to place, this receipt takes 3 and 1 moves
                // on to the next receipt.
                var orderExcectQty = ruleProvide.GetExcessQty(orderDetail.ToList()) - currentReceived;
                if (orderExcectQty <= 0)
                {
                    continue;
                }
                var currentQty = Math.Min(surplusQty, orderExcectQty);
                var isExits = false;
                // The extra goes to the first of this receipt's lines already in the map;
                // otherwise it goes to the receipt's first line.
                foreach (var d in orderDetail)
                {
                    if (receivedQtyMap.ContainsKey(d))
                    {
                        receivedQtyMap[d] += currentQty;
                        isExits = true;
                        break;
                    }

                }
                if (!isExits)
                {
                    receivedQtyMap.Add(orderDetail.First(), currentQty);
                }
                surplusQty -= currentQty;
                if (surplusQty == 0)
                {
                    break;
                }
            }

            if (surplusQty > 0)
            {
                // Quantity beyond every receipt's allowance is refused, and the message gives the
                // requested total and the amount that could be placed.
                throw new BusinessException(string.Format(C.R("收货量[{0}]大于可收货量[{1}]"), totalReceivedQty, totalReceivedQty - surplusQty));
            }

            return receivedQtyMap;
        }
    }
}
