/*
 * Sends picking work for a shipping_order to devices. The pick details arrive either as a list or
 * as a map from each detail to the quantity to send. Each entry becomes one device task detail,
 * and the OrderInfo carries the order's wave and shipping port.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Business;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.OutBound
{
    public class PickTask : SendDeviceInteractiveTaskBase
    {
        public PickTask(IWmsWorkContext unity) : base(unity)
        {
        }

        #region 重写

        /// <summary>
        /// A list is first turned into a map keyed by each detail, with its PICKED_QTY as the
        /// value, so both input shapes are checked the same way. A null PICKED_QTY throws from
        /// Value, and the same detail object listed twice throws from ToDictionary.
        /// </summary>
        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            //如果订单为空或详细拣选单内容为空，则返回false
            if (master is shipping_order shippingOrder
                && (data as Dictionary<shipping_pick_detail, decimal> ?? (data as List<shipping_pick_detail>)?.ToDictionary(x => x, y => y.PICKED_QTY.Value)) is Dictionary<shipping_pick_detail, decimal> pickDetailDictionary
                && pickDetailDictionary.Count > 0)
            {
                return true;
            }
            return false;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            shipping_order shippingOrder = master as shipping_order;
            return new OrderInfo()
            {
                OrderId = shippingOrder.SHIPPING_ORDER_ID,
                WaveId = shippingOrder.WAVE_ID,
                ExternalOrderId = shippingOrder.EXTERNAL_ORDER_ID,
                ShippingPortLoc = shippingOrder.SHIPPING_PORT_LOC
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // The map form lets callers send a quantity other than PICKED_QTY. For example, a list
            // with PICKED_QTY 3 and 5 gives TASK_QTY 3 and 5, while a map entry of 2 for the first
            // detail sends 2. DETAIL_ID takes the pick id.
            Dictionary<shipping_pick_detail, decimal> picks = data as Dictionary<shipping_pick_detail, decimal> ?? (data as List<shipping_pick_detail>).ToDictionary(x => x, y => y.PICKED_QTY.Value);
            return picks.Select(m =>
            {
                var m0 = m.Key;
                var quantity = m.Value;
                return new device_interactive_task_detail
                {
                    ORDER_ID = m0.SHIPPING_ORDER_ID,
                    OWNER_ID = m0.OWNER_ID,
                    SKU_ID = m0.SKU_ID,
                    SKU_NAME = m0.SKU_NAME,
                    LOC = m0.LOC,
                    LPN_ID = m0.LPN_ID,
                    CASE_ID = m0.CASE_ID,
                    TO_LOC = m0.TO_LOC,
                    TO_LPN_ID = m0.TO_LPN_ID,
                    TO_CASE_ID = m0.TO_CASE_ID,
                    TASK_QTY = quantity,
                    DETAIL_ID = m0.PICK_ID,
                    ORDER_LINE_ID= m0.ORDER_LINE_ID
                };
            }).ToList();
        }

        #endregion 重写
    }
}
