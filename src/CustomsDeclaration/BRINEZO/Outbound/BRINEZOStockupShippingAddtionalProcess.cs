/*
 * Feeds pick details into the shared shipping processor one shipping order at a time, following
 * the order of the cached VOrders list. Init must supply the cached order data before Exceute
 * runs. Exceute sets the processor up once, then for each cached order that has picks it registers
 * that order in the cache, passes the cache and the order's picks to the processor, and runs it.
 */
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;
using System.Linq;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO.Outbound
{
    public class BRINEZOStockupShippingAddtionalProcess : IDataProcessor<shipping_pick_detail>
    {
        #region field
        private CacheShippingOrderRelatedData shippingRelatedData;

        private ShippingProcessor shippingProc;
        #endregion

        /// <summary>Takes the shipping processor from the container (nothing set it).</summary>
        public BRINEZOStockupShippingAddtionalProcess(ShippingProcessor shippingProc)
        {
            this.shippingProc = shippingProc;
        }


        public void Init(CacheShippingOrderRelatedData shippingRelatedData)
        {
            this.shippingRelatedData = shippingRelatedData;
        }

        public void Exceute(List<shipping_pick_detail> datas)
        {
            if (datas == null || !datas.Any())
                return;
            // These settings are applied once, before the loop, so every order processed below
            // runs with auto-commit disabled, status checks ignored and sequenced messages on.
            shippingProc.IsUsedNewUpdateOrder = true;
            shippingProc.SetIsProcessIgnoreStatus(true);
            shippingProc.DisabledAutoCommit();
            shippingProc.SetOptions(new ShippingOrderOptions() { IsSendMessageEnableSequence = true });

            foreach (var item in this.shippingRelatedData.VOrders)
            {
                // Cached orders with no pick in datas are skipped. Picks whose order is not in
                // VOrders are never processed.
                var pickList = datas.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).ToList();
                if (pickList == null || !pickList.Any())
                    continue;

                shippingRelatedData.Register(item.SHIPPING_ORDER_ID);
                shippingProc.SetRelatedData(shippingRelatedData);

                shippingProc.SetProcessData(pickList);
                shippingProc.Exceute(item.SHIPPING_ORDER_ID);
            }


        }
    }
}
