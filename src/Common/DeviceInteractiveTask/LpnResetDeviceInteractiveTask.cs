/*
 * Registers the single LpnReset operation for the LpnReset module, with vinventory as its data
 * source. It builds on DeviceInteractiveTaskBase.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public class LpnResetDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        public LpnResetDeviceInteractiveTask(IWmsWorkContext unity) : base(unity)
        {
        }

        public override Module Module => Module.LpnReset;

        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>()
            {
                new OperationInfo()
                {
                    Operation="LpnReset",
                    DataSource="vinventory"
                }
            };
        }
    }
}
