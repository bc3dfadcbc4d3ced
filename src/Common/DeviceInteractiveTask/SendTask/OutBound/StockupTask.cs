/*
 * Sends stock-up work for a shipping_order. Each shipping_stockup_detail becomes a transfer detail
 * whose source comes from aiyg.GetPhysicsLoc and whose destination is the outbound port for that
 * source. It also turns on the base class's LPN task type and putaway port hooks.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Business;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.OutBound
{
    public class StockupTask : SendDeviceInteractiveTaskBase
    {
        public StockupTask(IWmsWorkContext unity) : base(unity)
        {
        }

        #region 重写

        /// <summary>
        /// Needs a shipping_order master and a non-empty shipping_stockup_detail list; anything
        /// else returns false.
        /// </summary>
        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            //如果订单为空或详细集货单内容为空，则返回false
            if (master is shipping_order shippingOrder
                && data is List<shipping_stockup_detail> stockupDetails
                && stockupDetails.Count > 0)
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
            List<shipping_stockup_detail> stockupDetails = data as List<shipping_stockup_detail>;

            // Each row is resolved separately, so rows of one order can end up with different
            // source and destination locations.
            return stockupDetails.Select(n =>
            {
                string loc = aiyg.GetPhysicsLoc(n.LPN_ID, n.LOC);
                // TO_LOC falls back to the source when GetOutboundPortLoc finds no port. TASK_QTY
                // is what is still left to pick: a stock-up of 10 with 4 picked gives 6, and a
                // null on either side gives 0.
                var detail = new device_interactive_task_detail
                {
                    ORDER_ID = n.SHIPPING_ORDER_ID,
                    OWNER_ID = n.OWNER_ID,
                    SKU_ID = n.SKU_ID,
                    SKU_NAME = n.SKU_NAME,
                    LOC = loc,
                    LPN_ID = n.LPN_ID ?? SCM.WMS7.DTO.Enum.DataNull.TheNull,
                    CASE_ID = n.CASE_ID ?? SCM.WMS7.DTO.Enum.DataNull.TheNull,
                    TO_LOC = GetOutboundPortLoc(loc) ?? loc,   // 不同租户需求不一样，这个参数下发给设备的时候就是出库口的库位（建制），但下发给任务的时候是实际的出库口库位
                    TO_LPN_ID = n.TO_LPN_ID,
                    TASK_QTY = (n.STOCKUP_QTY - n.PICKED_QTY) ?? 0,
                    DETAIL_LINE_ID = n.LINE_ID,
                    ORDER_LINE_ID= n.ORDER_LINE_ID
                };
                return detail;
            }).ToList();
        }

        protected override bool HasLpnTaskType()
        {
            return true;
        }

        /// <summary>
        /// Type returned for the LPN task hook that HasLpnTaskType enables.
        /// </summary>
        protected override DeviceDetailTaskType GetLpnTaskType()
        {
            return DeviceDetailTaskType.Transfer;
        }

        /// <summary>
        /// Opts in to the putaway port hook; the base class decides how it is used.
        /// </summary>
        protected override bool HasPutawayPortLoc()
        {
            return true;
        }

        #endregion 重写
    }
}
