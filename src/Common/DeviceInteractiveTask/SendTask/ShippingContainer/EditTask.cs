/*
 * Turns an edited shipping container and its non-empty List<shipping_container_detail> into device
 * task data. Each container line is matched to its shipping pick by PICK_ID and becomes one task
 * detail, and the order id is the container id. The logic repeats ShippingContainer.BaseTask's but
 * derives directly from SendDeviceInteractiveTaskBase, so a change to one does not reach the
 * other.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.ShippingContainer
{
    /// <summary>
    /// 交互任务管理类 - 发货箱修改
    /// </summary>
    public class EditTask : SendDeviceInteractiveTaskBase
    {
        public EditTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var shippingContainer = master as SCM.WMS7.Model.Models.shipping_container;
            var shippingContainerDetails = data as List<SCM.WMS7.Model.Models.shipping_container_detail>;

            return shippingContainer != default && shippingContainerDetails is { Count: > 0 };
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var shippingContainer = master as shipping_container;

            return new OrderInfo
            {
                OrderId = shippingContainer.SHIPPING_CONTAINER_ID
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            var shippingContainerDetails = data as List<shipping_container_detail>;

            var pickIds = shippingContainerDetails.Select(n => n.PICK_ID).ToArray();
            // One query fetches every pick referenced by the container lines, which avoids a round
            // trip per line.
            var picks = Repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID), true, true);

            return shippingContainerDetails
                .Select(n =>
                {
                    // When no pick matches, LOC, LPN, case, the target fields and DETAIL_ID stay
                    // null. The container-side fields are still filled.
                    var pick = picks.FirstOrDefault(m => m.PICK_ID == n.PICK_ID);

                    // The quantity is SCONTAINER_QTY, or 0 when unset. For example, 3 units of a
                    // 12-unit pick placed in this container give a task quantity of 3.
                    return new SCM.WMS7.Model.Models.device_interactive_task_detail
                    {
                        ORDER_ID = n.SHIPPING_CONTAINER_ID,
                        OWNER_ID = n.OWNER_ID,
                        SKU_ID = n.SKU_ID,
                        SKU_NAME = n.SKU_NAME,
                        LOC = pick?.LOC,
                        LPN_ID = pick?.LPN_ID,
                        CASE_ID = pick?.CASE_ID,
                        TO_LOC = pick?.TO_LOC,
                        TO_LPN_ID = pick?.TO_LPN_ID,
                        TO_CASE_ID = pick?.TO_CASE_ID,
                        TASK_QTY = n.SCONTAINER_QTY.GetValueOrDefault(),
                        DETAIL_ID = pick?.PICK_ID,
                        DETAIL_LINE_ID = n.LINE_ID,
                        ORDER_LINE_ID = n.LINE_ID,
                    };
                })
                .ToList();
        }
    }
}
