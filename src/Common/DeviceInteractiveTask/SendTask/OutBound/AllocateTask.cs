/*
 * Turns an allocated shipping order into device interactive task data by overriding the hooks of
 * SendDeviceInteractiveTaskBase. IsValid accepts only a shipping_order master with a non-empty
 * List<shipping_pick_detail>. GetOrderInfo copies the order, wave and external ids and the
 * shipping port. GenerateDetails emits one task detail per pick line. The other overrides return
 * fixed answers: PickDetailTask as the LPN task type and true for the putaway-port flag.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.OutBound
{
    /// <summary>
    /// 出库交互任务管理类 - 分配
    /// </summary>
    public class AllocateTask : SendDeviceInteractiveTaskBase
    {
        public AllocateTask(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// The as-casts turn any other type into null, so the input is rejected rather than
        /// throwing. An array of picks is rejected too, because only a List matches.
        /// </summary>
        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var shippingOrder = master as SCM.WMS7.Model.Models.shipping_order;
            var shippingOrderDetails = data as List<SCM.WMS7.Model.Models.shipping_pick_detail>;

            return shippingOrder != default && shippingOrderDetails is { Count: > 0 };
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var shippingOrder = master as shipping_order;

            return new OrderInfo
            {
                OrderId = shippingOrder.SHIPPING_ORDER_ID,
                WaveId = shippingOrder.WAVE_ID,
                ExternalOrderId = shippingOrder.EXTERNAL_ORDER_ID,
                ShippingPortLoc = shippingOrder.SHIPPING_PORT_LOC
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            return (data as List<shipping_pick_detail>)
                .Select(n =>
                {
                    // The physical location comes from the pick's LPN and recorded location. It
                    // serves both as the source LOC and as the key for the outbound port lookup.
                    var physicsLoc = ExclusiveBusinessHelper.GetPhysicsLoc(n.LPN_ID, n.LOC);
                    // TO_LOC uses the outbound port found for the physical location and falls back
                    // to the pick's own TO_LOC when that lookup yields null. TASK_QTY is the
                    // allocated quantity, or 0 when unset, and DETAIL_ID keeps the pick id.
                    return new SCM.WMS7.Model.Models.device_interactive_task_detail
                    {
                        ORDER_ID = n.SHIPPING_ORDER_ID,
                        OWNER_ID = n.OWNER_ID,
                        SKU_ID = n.SKU_ID,
                        SKU_NAME = n.SKU_NAME,
                        LOC = physicsLoc,
                        LPN_ID = n.LPN_ID,
                        CASE_ID = n.CASE_ID,
                        TO_LOC = GetOutboundPortLoc(physicsLoc) ?? n.TO_LOC,
                        TO_LPN_ID = n.TO_LPN_ID,
                        TO_CASE_ID = n.TO_CASE_ID,
                        TASK_QTY = n.ALLOCATED_QTY.GetValueOrDefault(),
                        DETAIL_ID = n.PICK_ID,
                        ORDER_LINE_ID = n.ORDER_LINE_ID,
                    };
                })
                .ToList();
        }

        protected override bool HasLpnTaskType()
        {
            return true;
        }

        protected override DeviceDetailTaskType GetLpnTaskType()
        {
            return DeviceDetailTaskType.PickDetailTask;
        }

        protected override bool HasPutawayPortLoc()
        {
            return true;
        }
    }
}
