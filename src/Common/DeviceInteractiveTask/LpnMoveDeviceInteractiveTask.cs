/*
 * Registers the single LpnMove operation for the LpnMove module and reads its data from
 * receipt_detail. The constructor hands the work context to DeviceInteractiveTaskBase.
 */
using Quantum.Framework;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    /// <summary>
    /// 内转
    /// </summary>
    public class LpnMoveDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        public LpnMoveDeviceInteractiveTask(IWmsWorkContext unity) : base(unity)
        {
        }
        public override SCM.WMS7.DTO.Enum.Module Module => SCM.WMS7.DTO.Enum.Module.LpnMove;

        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>
            {
                new OperationInfo()
                {
                    Operation="LpnMove",
                    DataSource="receipt_detail"
                }
            };
        }
    }
}
