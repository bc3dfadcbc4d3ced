/*
 * Builds return-to-location device tasks from a DeviceTaskDTO master and a
 * List<DeviceTaskDetailDTO>. One putdown port lookup, made on the first detail's target location,
 * sets a single source location that is shared by every detail. Order id, external order id and
 * putaway port location come from the master.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InvCount
{
    public class ReturnLocTask : SendDeviceInteractiveTaskBase
    {
        public ReturnLocTask(IWmsWorkContext unity) : base(unity)
        {
            this.locationService = unity.Resolve<ILocationManager>();
        }

        private ILocationManager locationService;


        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var d = master as DeviceTaskDTO;
            var data1 = data as List<DeviceTaskDetailDTO>;
            // Requires the DeviceTaskDTO master and a non-empty detail list. GetOrderInfo reads
            // the master without a null check.
            return d != null && data1 != null && data1.Count > 0;

        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var d = master as DeviceTaskDTO;

            return new OrderInfo
            {

                OrderId = d.ORDER_ID,
                ExternalOrderId = d.EXTERNAL_ORDER_ID,
                PutawayPortLoc = d.PUTAWAY_PORT_LOC

            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            var d = data as List<DeviceTaskDetailDTO>;
            // Returns early because First below would throw on an empty list.
            if (d.Count == 0)
                return new List<device_interactive_task_detail>();
            // Only the first detail decides the shared source location. Example: with details
            // A1→B1 and A2→B2 and a putdown port P for B1, both details get LOC P; with no port,
            // both get A1.
            var loc = d.First().LOC;
            var toLoc = d.First().TO_LOC;
            var portloc = locationService.GetPutdownPortLoc(toLoc);
            loc = portloc ?? loc;
            // Null owner, sku and sku name become empty strings, and a null TASK_QTY becomes 0.
            // Each detail keeps its own TO_LOC and lpn and case values.
            return d.Select(n => new device_interactive_task_detail
            {
                OWNER_ID = n.OWNER_ID ?? string.Empty,
                SKU_ID = n.SKU_ID ?? string.Empty,
                SKU_NAME = n.SKU_NAME ?? string.Empty,
                LOC = loc,
                LPN_ID = n.LPN_ID,
                CASE_ID = n.CASE_ID,
                TO_LOC = n.TO_LOC,
                TO_LPN_ID = n.TO_LPN_ID,
                TO_CASE_ID = n.TO_CASE_ID,
                TASK_QTY = n.TASK_QTY.GetValueOrDefault()
            }).ToList();
        }
    }
}
