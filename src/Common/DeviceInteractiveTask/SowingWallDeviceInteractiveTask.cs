/*
 * Sowing-wall module device task. It reports Module.SowingWall and lists two operations, LightUp
 * and LightOff, with no data source assigned to either. The nested Operate enum gives display
 * descriptions for the same two actions.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    using Quantum.Framework;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// 播种墙任务生成器
    /// </summary>
    public class SowingWallDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        public SowingWallDeviceInteractiveTask(IWmsWorkContext unity)
            : base(unity)
        {
        }

        /// <summary>
        /// Default numbering applies: LightUp is 0 and LightOff is 1.
        /// </summary>
        public enum Operate
        {
            [Description("亮灯")]
            LightUp,
            [Description("熄灯")]
            LightOff
        }

        /// <summary>
        /// 模块类型
        /// </summary>
        public override Module Module => Module.SowingWall;

        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>()
            {
                new OperationInfo()
                {
                    Operation =  Operator.LightUp
                },
                 new OperationInfo()
                {
                    Operation =  Operator.LightOff
                }
            };
        }
    }
}
