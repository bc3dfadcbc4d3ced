/*
 * Spreads one received quantity over the open lines of a receipt and builds receipt detail history
 * rows from it. Init stores the quantity, registers the receipt and the line in the shared receipt
 * cache, and prepares the existence validation; it must run before GetProcessData. GetProcessData
 * first validates, then requires at least one detail. It splits the quantity line by line through
 * CalcReceivedQty and lets the shared ReceivingProcessor build the history rows for each line.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.Validation.Receiving;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Prilalix
{
    /// <summary>
    /// 创建 IN 交易
    /// </summary>
    public class ReceivingGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        private ReceivingProcessor processor;  // 收货 代表收货扣减订单计划值
        private CacheReceiptRelatedData relatedData;
        private ISkuPackService packInfo;
        private ReceiptExistsValidation validation;
        /// <summary>
        /// 收货量
        /// </summary>
        private decimal receivedQty;
        public ReceivingGenerateDataProcess(ReceivingProcessor processor
            , CacheReceiptRelatedData relatedData
            , ISkuPackService packInfo
            , ReceiptExistsValidation validation)
        {
            this.processor = processor;
            this.relatedData = relatedData;
            this.packInfo = packInfo;
            this.validation = validation;
        }

        public void Init(string receiptId, decimal lineId, decimal receivedQty)
        {
            this.receivedQty = receivedQty;
            relatedData.Register(receiptId);
            relatedData.RegisterDetail(lineId);
            validation.Init(receiptId);
        }

        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            validation.Valid(null);
            CheckHasReceivingDetails();

            // The processor is shared, so Init has to set it to each line before GenerateRDH runs
            // for that line; ToList forces this to happen now, one line after another.
            return CalcReceivedQty()
                .SelectMany(n =>
                {
                    processor.Init(n.Key);
                    return processor.GenerateRDH(n.Value);
                })
                .ToList();
        }
        /// <summary>
        /// 按单据明细行顺序计算分配收货量
        /// </summary>
        /// <returns></returns>
        private Dictionary<receipt_detail, decimal> CalcReceivedQty()
        {
            var result = new Dictionary<receipt_detail, decimal>();
            // Only lines with room left count, meaning EXPECTED exceeds RECEIVED plus REJECTED,
            // with nulls taken as 0.
            var details = relatedData.GetDetails()
                .Where(n => n.EXPECTED_QTY.GetValueOrDefault() > (n.RECEIVED_QTY.GetValueOrDefault() + n.REJECTED_QTY.GetValueOrDefault()))
                .ToList();
            var tempQty = receivedQty;
            // A zero or negative quantity gives an empty map, so GetProcessData returns an empty
            // list.
            if (tempQty <= 0)
                return new Dictionary<receipt_detail, decimal>();
            // Lines are filled in the order given, each up to its open quantity. With open
            // quantities 5 and 10 and 8 received, the first line gets 5 and the second 3. Any
            // quantity beyond the total open amount is left unassigned.
            foreach (var d in details)
            {
                var maxReceivedQty = d.EXPECTED_QTY.GetValueOrDefault() - d.RECEIVED_QTY.GetValueOrDefault() -
                                     d.REJECTED_QTY.GetValueOrDefault();
                var qty = 0M;
                // On an exact match the else branch takes the whole open quantity, which leaves
                // tempQty at 0 and ends the loop.
                if (maxReceivedQty > tempQty)
                {
                    qty = tempQty;
                    tempQty = 0;
                }
                else
                {
                    qty = maxReceivedQty;
                    tempQty -= maxReceivedQty;
                }

                result.Add(d, qty);

                if (tempQty <= 0)
                    break;
            }
            return result;
        }

        private void CheckHasReceivingDetails()
        {
            // Fails with a business error naming the cached SKU when the receipt has no details at
            // all.
            if (relatedData.GetDetails().Count == 0)
                throw new BusinessException(string.Format(C.R("该物料[{0}]没有任何出库明细"), relatedData.SkuId));
        }
    }
}
