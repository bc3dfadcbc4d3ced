/*
 * Wraps the order-detail replenishment as a command that runs after allocation. Init binds it to
 * an order line, its template and its candidate locations. Exceute runs the replenishment and then
 * resets it for the next line.
 */
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.Outbound.AllocateNew.CompleteProcessor
{
    public class TriggerReplenishmentProcessor : ICommandProcessor
    {
        private OrderDetailReplenishment orderReplenishment;
        private string replenishmentTemplateId;
    
        public TriggerReplenishmentProcessor(OrderDetailReplenishment orderReplenishment)
        {
            this.orderReplenishment = orderReplenishment;
        }

        public void Init(shipping_order_detail detail, string replenishmentTemplateId, List<string> locIds)
        {
            this.replenishmentTemplateId = replenishmentTemplateId;
            orderReplenishment.Init(detail.SHIPPING_ORDER_ID, detail.LINE_ID, locIds);
        }

        public void Exceute()
        {
            try
            {
                orderReplenishment.Execute(replenishmentTemplateId);
            }
            catch(Exception ex)
            {
                // Failures are logged and swallowed, so a replenishment error never aborts the
                // allocation that triggered it.
                LogEx.LogError(ex);
            }

            // This line is reached after success and after a caught exception alike, so state from
            // one line does not leak into the next Init.
            orderReplenishment.Reset();
        }
    }
}
