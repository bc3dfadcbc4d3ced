/*
 * Rejects a batch of pick records for pick-line replenishment when any of its SKUs is bulk goods
 * for the owner, or when, per customer, a SKU and LPN pair has been allocated a full case or more.
 * The owner comes from the first record, and case packs are loaded once into a lookup keyed by
 * pack code. The records are then walked per customer group and per SKU/LPN pair, throwing a
 * BusinessException at the first violation.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Customized
{
    /// <summary>
    /// 拣货线补货确认的校验器
    /// </summary>
    public class PickPieceConfirmLpnsValidation : IValidation<List<shipping_pick_detail>>
    {
        #region Fields

        // 仓储接口
        private CrudRepositoryBase repo;

        #endregion

        #region Ctor

        /// <summary>
        /// 拣货线补货确认的校验器 构造器
        /// </summary>
        /// <param name="repo">仓储接口</param>
        public PickPieceConfirmLpnsValidation(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        #endregion

        #region Methods

        /// <summary>
        /// 具体校验
        /// </summary>
        /// <param name="data">拣货记录</param>
        public void Valid(object data)
        {
            // A non-list argument becomes null through the cast and so passes without any check.
            this.Valid(data as List<shipping_pick_detail>);
        }

        /// <summary>
        /// 具体校验
        /// </summary>
        /// <param name="data">拣货记录</param>
        public void Valid(List<shipping_pick_detail> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }

            // 取到货主及SKU信息
            var first = data.First();
            // The whole batch is taken to share this owner: the SKU owner wins when set, otherwise
            // the record's owner is used.
            var ownerId = !string.IsNullOrEmpty(first.SKU_OWNER_ID) ? first.SKU_OWNER_ID : first.OWNER_ID;
            var skuIds = data.Select(n => n.SKU_ID).Distinct().ToArray();
            // Any bulk rule found for one of the batch's SKUs fails the whole batch.
            var skuRules = repo.Get<sku_rule>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID)
                && "Y" == n.IS_BULK_GOODS); // 不能是散货
            if (skuRules != null)
            {
                throw new BusinessException(C.R("Processor_Validation_Customized_000006")); // 拣货线补货不应有散货明细
            }

            // 取到所有有整箱的包装代码，便从库存中去掉整箱的包装代码的库存
            var packIds = data.Select(n => n.PACK_ID).Distinct().ToArray();
            var packs = repo.GetByQuery<pack_detail>(n => packIds.Contains(n.PACK_ID) && n.PACK_LEVEL == "3" && n.PACK_QTY > 0)
                .ToDictionary(n => n.PACK_ID, n => n);
            // Without a level-3 pack with a positive quantity among the records' pack codes, no
            // quantity check can apply.
            if (packs.Count == 0)
            {
                return;
            }

            // 取到所有出货单，用以查询具有客户标识为店铺的订单，以便根据店铺进行分组拣货线补货被拣大于需要的拣货记录
            var shippingOrderIds = data.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray();
            // Orders with no trade partner row, or only an empty CUSTOMER_ID, are never
            // quantity-checked.
            foreach (var group in repo.GetByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID))
                .Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).GroupBy(n => n.CUSTOMER_ID))
            {// foreach partners
                // 取到指定订单和店铺下的拣货记录，并按SKU，LPN进行分组
                shippingOrderIds = group.Select(n => n.SHIPPING_ORDER_ID).ToArray();
                foreach (var pickGroup in data.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID))
                    .GroupBy(n => new { n.SKU_ID, n.LPN_ID }))
                {
                    var pick = pickGroup.First();
                    // Only the first record of each pair decides the pack, and pairs whose pack
                    // has no case level are skipped.
                    if (!packs.ContainsKey(pick.PACK_ID))
                    {
                        continue;
                    }

                    // 用拣货量减去整箱的包装代码所包含的数量 如果小于零则应可以完成 否则表示被拣大于需要
                    var allocatedQty = pickGroup.Sum(n => n.ALLOCATED_QTY);
                    var qty = packs[pick.PACK_ID].PACK_QTY.GetValueOrDefault();
                    // A pair passes only while strictly below one case: with a case of 12,
                    // allocated 5 plus 7 equals 12 and throws, while 11 passes.
                    if (allocatedQty >= qty)
                    {
                        throw new BusinessException(string.Format(C.R("Processor_Validation_Customized_000007") // SKU:{0}, LPN:{1}拣货线补货被拣大于需要
                            , pickGroup.Key.SKU_ID, pickGroup.Key.LPN_ID));
                    }
                }
            }
        }

        #endregion
    }
}
