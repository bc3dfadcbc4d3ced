/*
 * Builds device task details that send goods back the way they came, by reversing existing device
 * task details. A DeviceTaskDTO supplies the order identifiers. Each
 * device_interactive_task_detail in the list is copied with its LOC and TO_LOC swapped. IsValid
 * accepts only that pair of types with a non-empty list, and GetOrderInfo and GenerateDetails cast
 * to the same types.
 */
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.Api;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InvCount
{
    public class BackLocTask : SendDeviceInteractiveTaskBase
    {
        public BackLocTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var orderInfo = master as DeviceTaskDTO;
            var details = data as List<device_interactive_task_detail>;
            return orderInfo != null && details != null && details.Count > 0;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var info = master as DeviceTaskDTO;
            return new OrderInfo()
            {
                OrderId = info.ORDER_ID,
                ExternalOrderId = info.EXTERNAL_ORDER_ID
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            return (data as List<device_interactive_task_detail>).Select(d =>
            {
                device_interactive_task_detail detail = new device_interactive_task_detail();
                // Copies the mapped fields of the source detail into a new instance; the location
                // overrides below come after this copy.
                SCM.WMS7.DTO.AutoMapper.Extend(detail, d);
                // Swaps source and destination, so LOC A with TO_LOC B becomes LOC B with TO_LOC
                // A; a missing side becomes DataNull.TheNull.
                detail.TO_LOC = d.LOC ?? DataNull.TheNull;
                detail.LOC = d.TO_LOC ?? DataNull.TheNull;
                detail.ResetRecordInfo();
                return detail;
            }).ToList();
        }
    }
}
