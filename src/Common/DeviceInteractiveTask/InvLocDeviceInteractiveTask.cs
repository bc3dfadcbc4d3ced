/*
 * Supplies a single device-task operation, InvLoc, whose data comes from vinventory.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public class InvLocDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        /// <summary>
        /// Returns Module.InBound, the same module value that InBoundDeviceInteractiveTask reports.
        /// </summary>
        public override Module Module => Module.InBound;

        public InvLocDeviceInteractiveTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>()
            {
                new OperationInfo()
                {
                    Operation="InvLoc",
                    DataSource="vinventory",
                },
            };
        }
    }
}
