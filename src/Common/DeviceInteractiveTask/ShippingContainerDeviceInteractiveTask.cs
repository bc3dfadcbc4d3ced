/*
 * Defines the shipping-container module for device tasks. It reports Module.ShippingContainer and
 * lists two operations, both reading shipping_container_detail. The nested enum supplies the name
 * of the second operation.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    using Quantum.Framework;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// 理货设备任务
    /// </summary>
    public class ShippingContainerDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        public ShippingContainerDeviceInteractiveTask(IWmsWorkContext unity)
            : base(unity)
        {
        }
        /// <summary>
        /// Values are set explicitly (Edit 0, PreShip 1), so reordering the members does not change
        /// them.
        /// </summary>
        public enum ShippingContainerOperation
        {
            /// <summary>
            /// 理货更新
            /// </summary>
            [Description("更新")]
            Edit = 0,
            [Description("准备发货")]
            PreShip = 1
        }

        /// <summary>
        /// 模块
        /// </summary>
        public override Module Module => Module.ShippingContainer;

        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>()
            {
                new OperationInfo()
                {
                    // Edit comes from the shared Operator set. PreShip is the enum member's name
                    // taken through ToString, giving the string "PreShip", so renaming that member
                    // changes the operation string.
                    Operation =  Operator.Edit,
                    DataSource = "shipping_container_detail"
                },
                new OperationInfo()
                {
                    Operation =  ShippingContainerOperation.PreShip.ToString(),
                    DataSource = "shipping_container_detail"
                }
            };
        }
    }
}
