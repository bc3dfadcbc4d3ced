/*
 * Applies scanned review quantities per SKU to an order's pick lines and marks the order once all
 * its lines are reviewed. Init must supply the SKU review list before Exceute. Exceute runs four
 * steps in order: GenerateProcessData spreads each SKU's ReviewQty over the batch's lines, Review
 * adds those amounts to the reviewed count in PICK_UDF7, RecordAbnormalReason copies reasons into
 * PICK_UDF8, and UpdateOrderInfo sets SO_UDF30 on the cached order UDF. CheckQty is a separate
 * precheck.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.DML
{
    /// <summary>
    /// 清关复核处理器
    /// </summary>
    public class OrderReviewProcess
    {
        private CacheShippingOrderRelatedData shippingRelatedData;
        /// <summary>
        /// Set by Init; GenerateProcessData lowers each ReviewQty in place, so one Exceute consumes
        /// these quantities.
        /// </summary>
        private List<OrderReviewSkuInfo> orderReviewSkuInfos;
        private CrudRepositoryBase repo;
        private IWmsWorkContext wmsWorkContext;

        public OrderReviewProcess(CacheShippingOrderRelatedData shippingRelatedData, CrudRepositoryBase repo, IWmsWorkContext wmsWorkContext)
        {
            this.shippingRelatedData = shippingRelatedData;
            this.repo = repo;
            this.wmsWorkContext = wmsWorkContext;
        }

        public void Init(List<OrderReviewSkuInfo> orderReviewSkuInfos)
        {
            this.orderReviewSkuInfos = orderReviewSkuInfos;
        }

        /// <summary>
        /// The keys include lines that were given 0, so Review stamps the user on them too, and
        /// UpdateOrderInfo leaves all of them out of its query.
        /// </summary>
        public void Exceute(List<shipping_pick_detail> picks, List<shipping_pick_detail> allPicks)
        {
            // 复核带入待验集合数据
            var processData = GenerateProcessData(picks, allPicks);
            // 要更新的数据
            var allReviewedPicks = processData.Select(s => s.Key).ToList();
            // 更新复核数量信息
            Review(processData);
            // 记录异常原因
            RecordAbnormalReason(allReviewedPicks);
            // 检查并更新订单是否可RF复核
            UpdateOrderInfo(allReviewedPicks);
        }

        private void UpdateOrderInfo(List<shipping_pick_detail> picks)
        {
            var order = this.shippingRelatedData.GetOrder();
            // + binds before ??, so if either total is null the sum counts as 0; the check goes on
            // only when picked plus shipped reaches the ordered total.
            if ((order.TOTAL_PICKED_QTY + order.TOTAL_SHIPPED_QTY ?? 0M) < (order.TOTAL_ORDER_QTY ?? 0M))
            {
                return;
            }
            // 检查当前批货品是否复核完成
            var pickIds = picks.Select(s => s.PICK_ID).Distinct().ToList();
            // Lines of this batch are left out, so the order counts as fully reviewed only when
            // none of its other lines lacks the PICK_UDF10 flag.
            var unreviewedPicks = repo.GetQueryableByQuery<shipping_pick_detail>(a => !pickIds.Contains(a.PICK_ID) && a.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && a.PICK_UDF10 != "Y");
            if (!unreviewedPicks.Any())
            {
                // 全部复核完成
                this.shippingRelatedData.GetUdf().SO_UDF30 = "Y";
            }

        }

        private void Review(Dictionary<shipping_pick_detail, decimal> processData)
        {
            foreach (var item in processData)
            {
                // A missing or unparsable PICK_UDF7 leaves oldReviewedQty at 0. Example: PICK_UDF7
                // "3", amount 2 and PICKED_QTY 5 give "5" and set PICK_UDF10; a null PICKED_QTY
                // never compares as less or equal, so that line stays unflagged.
                decimal.TryParse(item.Key.PICK_UDF7, out var oldReviewedQty);
                var reviewedQty = oldReviewedQty + item.Value;
                item.Key.PICK_UDF7 = reviewedQty.ToString();
                item.Key.PICK_UDF9 = this.wmsWorkContext.Identity.UserId;
                if (item.Key.PICKED_QTY <= reviewedQty)
                {
                    item.Key.PICK_UDF10 = "Y";
                }
            }
        }

        /// <summary>
        /// Throws, naming the order and the SKU, when StringHelper.IsEmpty reports processData
        /// empty.
        /// </summary>
        private void CheckProcessDataExist(string skuId, string shippingOrderId, Dictionary<shipping_pick_detail, decimal> processData)
        {
            if (StringHelper.IsEmpty(processData))
            {
                throw new BusinessException($"{shippingOrderId},{string.Format(C.R("货品[{0}]不存在"), skuId)}{C.R("或")}{C.R("装箱数量大于拣货数量")}");
            }

        }

        private void RecordAbnormalReason(List<shipping_pick_detail> data)
        {
            var orderReviewSkuIds = this.orderReviewSkuInfos.Where(w => !string.IsNullOrEmpty(w.AbnormalReason)).Select(s => s.SkuId).Distinct().ToList();
            var abnormalPicks = data.Where(w => orderReviewSkuIds.Contains(w.SKU_ID)).ToList();
            foreach (var abnormalPick in abnormalPicks)
            {
                // Takes the reason of the first entry for that SKU; only SKUs that have an entry
                // with a non-empty reason are written.
                abnormalPick.PICK_UDF8 = this.orderReviewSkuInfos.FirstOrDefault(f => f.SkuId == abnormalPick.SKU_ID).AbnormalReason;
            }
        }

        /// <summary>
        ///  生成复核处理数据，将完全复核的批货升序排列 
        ///  完全复核条件：要删除的装箱件数大于等于拣货数量
        ///  排序：拣货数量升序排列
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> GenerateProcessData(List<shipping_pick_detail> picks, List<shipping_pick_detail> allPicks)
        {
            Dictionary<shipping_pick_detail, decimal> processData = new Dictionary<shipping_pick_detail, decimal>() { };
            foreach (var orderReviewSku in this.orderReviewSkuInfos)
            {
                var skuPicks = picks.Where(w => w.SKU_ID == orderReviewSku.SkuId).ToList();
                foreach (var sameSkuPick in skuPicks)
                {
                    if (orderReviewSku.ReviewQty > 0)
                    {
                        // Each line takes at most its outstanding quantity, picked minus reviewed
                        // (null counts as 0), and ReviewQty shrinks by that amount. Once it is
                        // used up, later lines get 0. Example: with ReviewQty 7, line A (picked 5,
                        // reviewed 2) takes 3 and line B (picked 3) takes 3, leaving 1.
                        var minPickComplted = Math.Min((sameSkuPick.PICKED_QTY - sameSkuPick.PICK_UDF7.ToDecimal()) ?? 0, orderReviewSku.ReviewQty);
                        orderReviewSku.ReviewQty -= minPickComplted;
                        // Add throws if this line is already a key, as happens when two entries
                        // share a SKU.
                        processData.Add(sameSkuPick, minPickComplted);
                        continue;
                    }
                    processData.Add(sameSkuPick, 0);
                }
                // 将溢出的数量添加到剩余最后批次
                var anySameSkuWithoutCurrent = allPicks.Where(w => !skuPicks.Contains(w) && w.SKU_ID == orderReviewSku.SkuId && w.PICK_UDF10 != "Y").Any();
                var lastSameSkuPick = skuPicks.LastOrDefault();
                // The leftover goes to the batch's last line only when the SKU has no other
                // unflagged line outside the batch; in the example B ends at 4. Otherwise the
                // leftover is not applied.
                if (orderReviewSku.ReviewQty > 0 && !anySameSkuWithoutCurrent && lastSameSkuPick != null)
                {
                    processData[lastSameSkuPick] = processData[lastSameSkuPick] + orderReviewSku.ReviewQty;
                }
            }
            return processData;
        }

        /// <summary>
        /// 检查货品是否存在，装箱数量是否大于拣货数量
        /// </summary>
        /// <param name="orderReviewSkuInfos"></param>
        /// <param name="picks"></param>
        public void CheckQty(List<OrderReviewSkuInfo> orderReviewSkuInfos, List<shipping_pick_detail> picks)
        {
            foreach (var orderReviewSkuInfo in orderReviewSkuInfos)
            {
                // Stops at the first failing entry. Sum skips null PICKED_QTY values, so the limit
                // is the SKU's total picked over the given lines.
                if (!picks.Any(w => w.SKU_ID == orderReviewSkuInfo.SkuId))
                {
                    throw new BusinessException(string.Format(C.R("货品[{0}]不存在"), orderReviewSkuInfo.SkuId));
                }
                // 确保装箱数量小于等于总拣货数量
                var pickedQty = picks.Where(w => w.SKU_ID == orderReviewSkuInfo.SkuId).Sum(s => s.PICKED_QTY);
                if (orderReviewSkuInfo.ReviewQty > pickedQty)
                {
                    throw new BusinessException(string.Format(C.R("装箱数量:[{0}]大于拣货数量:[{1}]"), orderReviewSkuInfo.ReviewQty, pickedQty));
                }

            }
        }

    }
}
