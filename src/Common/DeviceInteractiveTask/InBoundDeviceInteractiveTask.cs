/*
 * Registers the inbound module's device-task operations. Putaway and Palletized read from
 * putaway_task_detail, while RoughcastWarehourseRep, BackLocInbound and RoughcastReceiptInBound
 * have no data source. InitOperationInfos overrides the DeviceInteractiveTaskBase hook to supply
 * this list.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public class InBoundDeviceInteractiveTask: DeviceInteractiveTaskBase
    {
        public InBoundDeviceInteractiveTask(IWmsWorkContext unity) : base(unity)
        {
        }

        public override Module Module => Module.InBound;

        protected override List<OperationInfo> InitOperationInfos()
        {
            // null! only silences the nullable-reference warning; the three roughcast and
            // back-location entries still carry a null DataSource at run time.
            return new List<OperationInfo>()
            {
                new OperationInfo()
                {
                    Operation="Putaway",
                    DataSource= "putaway_task_detail",
                },
                 new OperationInfo()
                {
                    Operation="Palletized",
                    DataSource= "putaway_task_detail",
                },
                  new OperationInfo()
                {
                    Operation="RoughcastWarehourseRep",
                    DataSource= null!,
                },
                  new OperationInfo()
                {
                    Operation="BackLocInbound",
                    DataSource= null!,
                },
                  new OperationInfo()
                {
                    Operation="RoughcastReceiptInBound",
                    DataSource= null!
                },
            };
        }
    }
}
