/*
 * Device-task definition for the Udf module. It reports Module.Udf, sets IsIgroneOperation to true
 * for the base class, and lists a single Udf operation whose data source is an empty string rather
 * than null.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    using Quantum.Framework;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy;
    using System.Collections.Generic;

    /// <summary>
    /// 自定义任务生成器
    /// </summary>
    public class UdfDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        public UdfDeviceInteractiveTask(IWmsWorkContext unity)
            : base(unity)
        {
        }

        /// <summary>
        /// 模块类型
        /// </summary>
        public override Module Module => Module.Udf;

        protected override bool IsIgroneOperation => true;

        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>()
            {
                new OperationInfo{
                    // The full type path here refers to the same nested Operator type that the
                    // other task definitions use unqualified.
                    Operation=SCM.WMS7.Service.Common.DeviceInteractiveTask.DeviceInteractiveTaskBase.Operator.Udf,
                    DataSource=string.Empty
                }
            };
        }
    }
}
