/*
 * Describes the outbound module to the device-task framework. It reports Module.OutBound and
 * supplies the operation table the base class works from, in which each entry pairs an operation
 * name with the table its detail rows come from. It also declares a nested Operate enum whose
 * members carry display text through DescriptionAttribute. Apart from construction and these
 * overrides, all behaviour lives in DeviceInteractiveTaskBase.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    using Quantum.Framework;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// 出库单作业
    /// </summary>
    public class OutBoundDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        public OutBoundDeviceInteractiveTask(IWmsWorkContext unity)
            : base(unity)
        {
        }
        /// <summary>
        /// 模块类型
        /// </summary>
        public override Module Module
        {
            get
            {
                return Module.OutBound;
            }
        }

        /// <summary>
        /// 操作类型
        /// </summary>
        public enum Operate
        {
            /// <summary>
            /// Members use default numbering from zero: RoughcastOutBound is 0, Carry 1 and
            /// DistributionLineNearby 2. Inserting a member before the end shifts the values of the
            /// members after it.
            /// </summary>
            [Description("毛坯库下架")]
            RoughcastOutBound,
            /// <summary>
            /// carry
            /// </summary>
            [Description("Carry")]
            Carry,
            /// <summary>
            /// 配送线边
            /// </summary>
            [Description("配送线边")]
            DistributionLineNearby,
        }

        /// <summary>
        /// 初始化操作信息
        /// </summary>
        /// <returns>初始化操作列表</returns>
        protected override List<OperationInfo> InitOperationInfos()
        {
            // A new list is built on every call, so a caller that edits the result does not change
            // later results. Allocate and Pick both read shipping_pick_detail, while ReturnLoc
            // reads inventory rows rather than shipping rows.
            return new List<OperationInfo>
            {
                new OperationInfo
                {
                    // The last three entries have no table. Two set DataSource to null explicitly,
                    // and DistributionLineNearby leaves it unassigned.
                    Operation = Operator.New,
                    DataSource = "shipping_order_detail"
                },
                new OperationInfo
                {
                    Operation = Operator.Stockup,
                    DataSource = "shipping_stockup_detail"
                },
                new OperationInfo
                {
                    Operation = Operator.Allocate,
                    DataSource = "shipping_pick_detail"
                },
                new OperationInfo
                {
                    Operation = Operator.Pick,
                    DataSource = "shipping_pick_detail"
                },
                new OperationInfo
                {
                    Operation = Operator.ReturnLoc,
                    DataSource = "inv_lot_loc_lpn_case"
                },
                new OperationInfo
                {
                    Operation=Operator.RoughcastOutBound,
                    DataSource=null
                },
                new OperationInfo
                {
                    Operation=Operator.Carry,
                    DataSource=null
                },
                new OperationInfo
                {
                    Operation=Operator.DistributionLineNearby,
                }
            };
        }
    }
}
