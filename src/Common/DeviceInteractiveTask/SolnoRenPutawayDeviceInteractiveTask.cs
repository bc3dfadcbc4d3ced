/*
 * Putaway-module device task for the SolnoRenPutaway operation, which reads its rows from
 * vinventory. Because the task reports Putaway, the strategy factory builds its class key from
 * Putaway plus this operation string.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    using Quantum.Framework;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy;
    using System.Collections.Generic;

    /// <summary>
    /// 自动上架任务
    /// </summary>
    public class SolnoRenPutawayDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        public SolnoRenPutawayDeviceInteractiveTask(IWmsWorkContext unity)
            : base(unity)
        {
        }

        /// <summary>
        /// 模块类型
        /// </summary>
        public override Module Module => Module.Putaway;

        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>()
            {
                new OperationInfo()
                {
                    Operation =  Operator.SolnoRenPutaway,
                    DataSource = "vinventory"
                }
            };
        }
    }
}
