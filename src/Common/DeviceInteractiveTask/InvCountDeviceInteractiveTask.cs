/*
 * Declares the inventory-count module's device-task operations. Grant, CReleased and RCReleased
 * read inv_count_detail, ReturnLoc reads inv_lot_loc_lpn_case and BackLoc reads
 * device_interactive_task, so the five operations draw on three data sources.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public class InvCountDeviceInteractiveTask:DeviceInteractiveTaskBase
    {
        public InvCountDeviceInteractiveTask(IWmsWorkContext unity) : base(unity)
        {
        }

        public override Module Module => Module.InvCount;

        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>()
            {
                new OperationInfo()
                {
                    // Operation names here are string literals, so a misspelling is not caught by
                    // the compiler, unlike the nameof entries in LpnDeviceInteractiveTask.
                    Operation="Grant",
                    DataSource="inv_count_detail"
                },
                new OperationInfo()
                {
                    Operation="CReleased",
                    DataSource="inv_count_detail"
                },
                new OperationInfo()
                {
                    Operation="RCReleased",
                    DataSource="inv_count_detail"
                },
                new OperationInfo()
                {
                    Operation="ReturnLoc",
                    DataSource="inv_lot_loc_lpn_case"
                },
                new OperationInfo()
                {
                    Operation="BackLoc",
                    DataSource="device_interactive_task"
                }
            };
        }
    }
}
