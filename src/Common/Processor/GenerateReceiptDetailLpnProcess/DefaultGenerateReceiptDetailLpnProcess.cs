/*
 * Splits a received quantity of one SKU across the open lines of a receipt and turns the split
 * into pallet detail rows. Init stores the receipt, SKU, quantity and optional inventory key, and
 * SetOrderProcessor must supply the PalletizedProcessor before GetProcessData runs. GetProcessData
 * registers the receipt and SKU in the shared cache, CalcPalletizedQty fills the lines in order,
 * and the processor's GenerateRDL builds the result.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailLpnProcess
{
    /// <summary>
    /// 默认生成入库单托盘明细处理器
    /// 1. 验证超订数量
    /// 2. 是否匹配收货明细
    /// </summary>
    public class DefaultGenerateReceiptDetailLpnProcess : IGenerateReceiptDetailLpnProcess
    {

        protected CacheReceiptRelatedData relatedData;
        protected PalletizedProcessor processor;
        InvKeyDTO invKey;
        decimal receivedQty;
        string receiptId;


        string skuId;

        /// <summary>
        /// Made by the container with the work context's receipt data (as GenerateNewReceiptLpnDetailProcess takes it).
        /// </summary>
        public DefaultGenerateReceiptDetailLpnProcess(CacheReceiptRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="receivedQty"></param>
        /// <param name="invKey"></param>
        public void Init(string receiptId, string skuId, decimal receivedQty, InvKeyDTO invKey = null)
        {
            this.skuId = skuId;
            this.receiptId = receiptId;
            this.invKey = invKey;
            this.receivedQty = receivedQty;
        }

        /// <summary>
        /// 设置默认支持过账上架
        /// </summary>
        /// <param name="processor"></param>
        public void SetOrderProcessor(PalletizedProcessor processor)
        {
            this.processor = processor;
        }
        /// <summary>
        /// 获取入库单托盘明细
        /// </summary>
        /// <returns></returns>
        public List<ReceiptDetailLpnEditDTO> GetProcessData()
        {
            var invaildStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            relatedData.Register(receiptId, null, null, null);
            // Detail rows in Cancelled or Closed status are left out of the registered SKU data.
            relatedData.RegisterSku(skuId, d => !invaildStatus.Contains(d.RECEIPT_STATUS_SC));
            var calcResult = CalcPalletizedQty();

            return processor.GenerateRDL(calcResult, invKey);

        }

        /// <summary>
        /// 计算上架数量
        /// </summary>
        /// <returns></returns>
        protected virtual Dictionary<receipt_detail, decimal> CalcPalletizedQty()
        {
            var result = new Dictionary<receipt_detail, decimal>();
            var details = this.GetDetails();
            // The whole quantity is rejected up front when it exceeds the total still open, so the
            // loop below never ends with a remainder. Example: lines with expected 10 and
            // palletized 4, and expected 5 and palletized 5, leave 6 open, so receiving 7 throws.
            this.CheckPalletizedQty(details,receivedQty);
            // Rows with a null expected or palletized quantity are never filled.
            var waitingPalletzedDetail = details.Where(n => n.EXPECTED_QTY > n.PALLETIZED_QTY && n.EXPECTED_QTY != null && n.PALLETIZED_QTY != null).ToList<receipt_detail>();
          

            decimal currentQty = receivedQty;
            if (currentQty > 0)
            {
                foreach (var detail in waitingPalletzedDetail)
                {
                    // Example: receiving 7 against open lines of 6 and 3 gives 6 then 1, after
                    // which the loop stops.
                    decimal palletizedQty = Math.Min(detail.EXPECTED_QTY.Value - detail.PALLETIZED_QTY.Value, currentQty);
                    if (palletizedQty <= 0) continue;
                    result.Add(detail, palletizedQty);
                    currentQty -= palletizedQty;
                    if (currentQty == 0) break;
                }
            }
            return result;
        }

        private void CheckPalletizedQty(List<receipt_detail> details, decimal receivedQty)
        {
            // A row where either quantity is null adds nothing to the sum.
            var maxQty=details.Sum(n => n.EXPECTED_QTY - n.PALLETIZED_QTY);
            if(receivedQty>maxQty)
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]{4}[{5}]大于可{4}[{6}]", C.R("RECEIPT_ID"),relatedData.OrderId, C.R("SKU_ID"), relatedData.SkuId, C.R("PALLETIZED_QTY"), receivedQty, maxQty));
            }
        }
        /// <summary>
        /// Overridable source of the rows to fill; by default these are the cached details limited
        /// to the SKU held by relatedData.
        /// </summary>
        protected virtual List<receipt_detail> GetDetails()
        {
            return relatedData.GetDetails().Where(n => n.SKU_ID == relatedData.SkuId).ToList();
        }


    }
}
