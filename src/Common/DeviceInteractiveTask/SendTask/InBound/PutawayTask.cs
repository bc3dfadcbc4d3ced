/*
 * Builds putaway device tasks from a master that is either a receipt or a DeviceTaskDTO, together
 * with a List<putaway_task_detail>. Each detail's source location is replaced by the putaway port
 * location of its target, when ILocationManager reports one. Order info comes from whichever
 * master type is present, and only the DeviceTaskDTO path supplies PutawayPortLoc. The three hook
 * overrides report a fixed LpnWhole lpn task type and that a putaway port location is in use.
 */
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InBound
{
    public class PutawayTask : SendDeviceInteractiveTaskBase
    {
        public PutawayTask(IWmsWorkContext unity) : base(unity)
        {
            // Resolved once per instance; GenerateDetails then calls it once for each detail.
            this.locationService = unity.Resolve<ILocationManager>();
        }


        private ILocationManager locationService;

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var receiptMaster = master as receipt;
            var taskMaster = master as DeviceTaskDTO;
            var details = data as List<putaway_task_detail>;

            // Valid only with one of the two master types and a non-empty detail list. Data of any
            // other type gives false.
            if (receiptMaster != null || taskMaster != null)
            {

                if (details != null)
                {
                    return details.Count > 0;
                }
            }
            return false;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            // A receipt master wins. Otherwise the master is read as a DeviceTaskDTO without a
            // null check, which IsValid makes safe only when it has run first.
            var receiptMaster = master as receipt;
            if (receiptMaster != null)
            {
                return new OrderInfo
                {
                    OrderId = receiptMaster.RECEIPT_ID,
                    ExternalOrderId = receiptMaster.EXTERNAL_RECEIPT_ID,
                };
            }

            var mm = master as DeviceTaskDTO;
            return new OrderInfo
            {

                OrderId = mm.ORDER_ID,
                ExternalOrderId = mm.EXTERNAL_ORDER_ID,
                PutawayPortLoc = mm.PUTAWAY_PORT_LOC

            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            var d = (data as List<putaway_task_detail>);

            return d.Select(n =>
            {
                // Example: a detail targeting B1 whose port is P1 gets LOC P1. Without a port it
                // keeps its own LOC, and if both are null LOC becomes an empty string.
                var mm = locationService.GetPutawayPortLoc(n.TO_LOC);
                var locNew = mm ?? n.LOC;
                return new device_interactive_task_detail
                {
                    ORDER_ID = n.RECEIPT_ID,
                    OWNER_ID = n.OWNER_ID,
                    SKU_ID = n.SKU_ID,
                    SKU_NAME = n.SKU_NAME,
                    LOC = locNew ?? string.Empty,
                    LPN_ID = n.LPN_ID ?? string.Empty,
                    CASE_ID = n.CASE_ID ?? string.Empty,
                    TO_LOC = n.TO_LOC,
                    TO_LPN_ID = n.TO_LPN_ID,
                    TO_CASE_ID = n.TO_CASE_ID,
                    TASK_QTY = n.PUTAWAY_QTY.GetValueOrDefault(),
                    DETAIL_ID = n.FROM_GUID,
                    DETAIL_LINE_ID = n.PT_LINE_ID,
                    ORDER_LINE_ID = n.RECEIPT_LINE_ID

                };
            }).ToList();
        }


        /// <summary>
        /// These three overrides return fixed answers: an lpn task type exists, that type is
        /// LpnWhole, and a putaway port location applies.
        /// </summary>
        protected override bool HasLpnTaskType()
        {
            return true;
        }
        protected override DeviceDetailTaskType GetLpnTaskType()
        {
            return DeviceDetailTaskType.LpnWhole;
        }

        protected override bool HasPutawayPortLoc()
        {
            return true;
        }
    }
}
