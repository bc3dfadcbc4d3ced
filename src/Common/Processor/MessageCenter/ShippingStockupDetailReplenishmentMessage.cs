/*
 * Notifies the picker of a stocking-up line that replenishment is needed. Init sets the line and
 * the replenishment quantity. The text carries the line's location in the id slot, its SKU, and
 * the quantity in packs for the line's owner.
 */
using Quantum.Framework;
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.Processor.MessageCenter
{
    /// <summary>
    /// 包装任务备货补货详情事件
    /// </summary>
    public class ShippingStockupDetailReplenishmentMessage : MessageCenter<shipping_stockup_detail>
    {
        decimal _replenishmentQty;

        public ShippingStockupDetailReplenishmentMessage(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string CotentTemplate => C.R("Processor_MessageCenter_000005");


        /// <summary>
        /// Merging is off, so each Push replaces the text with the current quantity instead of
        /// adding to it.
        /// </summary>
        protected override bool MessageCanAppend => false;


        /// <summary>
        /// 设置备货明细及补货数量
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="replenishmentQty"></param>
        public void Init(shipping_stockup_detail detail, decimal replenishmentQty)
        {
            this.Message = detail;
            _replenishmentQty = replenishmentQty;
        }

        protected override MessageCenterArgs BuildRecrod()
        {
            return new MessageCenterArgs()
            {
                Id = this.Message.LOC,
                OwnerId = this.Message.OWNER_ID,
                SkuId = this.Message.SKU_ID,
                Qty = _replenishmentQty
            };
        }

        protected override shipping_stockup_detail GetMessage()
        {
            return this.Message;
        }

        protected override List<string> GetMsgTo()
        {
            List<string> results = new List<string>();

            // With no picker there are no recipients, and Send then leaves the record unsent.
            if (!string.IsNullOrEmpty(this.Message.PICKED_BY))
            {
                results.Add(this.Message.PICKED_BY);
            }

            return results;
        }
    }
}
