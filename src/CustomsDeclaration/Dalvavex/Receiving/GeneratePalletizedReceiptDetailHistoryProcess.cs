/*
 * Builds receipt history edit models for pallets that are already palletized, first lowering
 * quantities when the scanned pallet holds more than is being received. The relatedData cache,
 * receivingSkuInfo, receivingQty and GetDetails come from the base class; the pallet row, its
 * receipt line and the order total are changed in place before the base method runs.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud.Dict;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.HH.V2.Processor;
using SCM.WMS7.Service.Wms.Receiving.Handheld.V2;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex.Receiving
{
    /// <summary>
    /// 收货数据过程管理类-已托复重
    /// </summary>
    public class GeneratePalletizedReceiptDetailHistoryProcess : Common.Processor.GenerateReceiptDetailHistoryProcess.DefaultReceivingGenerateDataProcess
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="processor"></param>
        /// <param name="relatedData"></param>
        public GeneratePalletizedReceiptDetailHistoryProcess(IWmsWorkContext unity, ReceivingProcessor processor, CacheReceiptRelatedData relatedData) : base(unity, processor, relatedData)
        {
        }

        /// <summary>
        /// 获取赋值模型集合
        /// </summary>
        /// <returns></returns>
        public override List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // Runs first so the quantities are already lowered when the base method builds the
            // models.
            UpdateOrderQtyInfo();
            return base.GetProcessData();
        }

        /// <summary>
        /// 更新订单数量
        /// 
        /// 场景：
        /// 1.出发管理员打开门禁后，先做转码，转码完成后未托复重/退货
        /// 2.叉车司机打开门禁后，直接已托复重，此时转码时间等于，门禁打开时间
        /// 
        /// 两个场景需要协同更新订单数量
        /// </summary>
        private void UpdateOrderQtyInfo()
        {
            // The scanned pallet id must match an LPN row in the cached receipt data, or receiving
            // stops with an error.
            var lpnDetail = relatedData.GetRDLs().FirstOrDefault(x => x.LPN_ID == receivingSkuInfo.LpnId);
            if (lpnDetail == null)
            {
                throw new BusinessException("托盘码错误，请重新扫描");
            }

            // Nothing changes when the palletized quantity is at or below the received quantity.
            if (lpnDetail.PALLETIZED_QTY > receivingQty)
            {
                var item = GetDetails().FirstOrDefault(x => x.LINE_ID == lpnDetail.RECEIPT_LINE_ID);
                var order = relatedData.GetOrder();

                // The reduction from CommonMethod.GetDecReduce is taken off both the pallet row
                // and its receipt line, so the two stay in step.
                var reducedQty = CommonMethod.GetDecReduce(lpnDetail.PALLETIZED_QTY, receivingQty);
                lpnDetail.PALLETIZED_QTY -= reducedQty;
                item.PALLETIZED_QTY -= reducedQty;

                var reducedQty2 = 0M;
                // If the line's expected quantity is now below its palletized quantity, it is
                // raised to match.
                if (item.EXPECTED_QTY < item.PALLETIZED_QTY)
                {
                    reducedQty2 = CommonMethod.GetDecReduce(item.EXPECTED_QTY, item.PALLETIZED_QTY);
                    item.EXPECTED_QTY = item.PALLETIZED_QTY;
                }

                // When the expected quantity was not raised, reducedQty2 stays 0 and the order
                // total is left as it was.
                order.TOTAL_EXPECTED_QTY -= reducedQty2;
            }
        }
    }
}
