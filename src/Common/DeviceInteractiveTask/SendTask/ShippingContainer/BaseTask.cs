/*
 * Abstract base that turns a shipping container and its non-empty List<shipping_container_detail>
 * into device task data, with one detail per container line. The order id is the container id. The
 * location, LPN and case fields come from the shipping pick lines that the container lines
 * reference by PICK_ID.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.ShippingContainer
{
    public abstract class BaseTask : SendDeviceInteractiveTaskBase
    {
        public BaseTask(IWmsWorkContext unity) : base(unity)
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

            // All referenced picks are loaded in one repository query rather than one query per
            // line. Duplicate pick ids just repeat in the array.
            var pickIds = shippingContainerDetails.Select(n => n.PICK_ID).ToArray();
            var picks = Repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID), true, true);

            return shippingContainerDetails
                .Select(n =>
                {
                    // This is a linear search per line, so the work grows with lines times picks.
                    // A line whose pick is not found still yields a detail, with every
                    // pick-derived field null.
                    var pick = picks.FirstOrDefault(m => m.PICK_ID == n.PICK_ID);

                    // TASK_QTY is the container line's quantity, not the pick's. A line packing 5
                    // units of a 10-unit pick sends 5, and an unset quantity gives 0.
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
