/*
 * Defines the LPN module's device-task operations and the Operate enum that names them.
 * InitOperationInfos returns seventeen entries. Sixteen of them take their operation string from
 * nameof on an Operate member and read from the lpn source. RoughcastAGVReceiptLpn is a literal
 * string with a null data source. Each Operate member also carries a Chinese display label through
 * DescriptionAttribute.
 */
using Quantum.Framework;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public class LpnDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        public LpnDeviceInteractiveTask(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// Fully qualified because the property and the enum type share the name Module, and this
        /// file has no using for SCM.WMS7.DTO.Enum.
        /// </summary>
        public override SCM.WMS7.DTO.Enum.Module Module => SCM.WMS7.DTO.Enum.Module.Lpn;

        /// <summary>
        /// Not every Operate member gets an entry: BackLoc, FeederCallOut, FeederBackLoc,
        /// ResidualMaterialBackLoc, EmptyContainerReturnLoc and RoughcastAGVReceipt are absent from
        /// this list, and the roughcast entry uses its own literal name.
        /// </summary>
        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>()
            {
                new OperationInfo(){
                    // nameof yields the bare member name, e.g. "ReturnLoc", so renaming an Operate
                    // member changes the registered operation string; the enum's numeric values
                    // play no part here.
                    Operation=nameof(Operate.ReturnLoc),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.CallOut),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.Move),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.CaseMove),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.CarMove),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.MergeLpn),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.CarShipping),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.Putaway),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.OrderFeederCallOut),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.InvFeederMove),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.WholeLpnCallOut),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.WholeLpnBackLoc),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.EmptyTray),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.PointToPointReceipt),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation=nameof(Operate.DistributionLineNearby),
                    DataSource="lpn"
                },
                new OperationInfo(){
                    Operation="RoughcastAGVReceiptLpn",
                    DataSource=null,
                },
                new OperationInfo(){
                    Operation=nameof(Operate.Pick),
                    DataSource="lpn"
                }
            };
        }

        /// <summary>
        /// Nested in this class, so outside code names it LpnDeviceInteractiveTask.Operate. Members
        /// take implicit values from 0 in declaration order (BackLoc 0, ReturnLoc 1, CallOut 2), so
        /// inserting a member shifts every later number, while the nameof strings stay the same.
        /// </summary>
        public enum Operate
        {
            /// <summary>
            /// Each Description holds the Chinese label for the operation; it is read through
            /// reflection on DescriptionAttribute, not by the nameof calls above.
            /// </summary>
            [System.ComponentModel.Description("回库")]
            BackLoc,
            [System.ComponentModel.Description("返库")]
            ReturnLoc,
            [System.ComponentModel.Description("调出")]
            CallOut,
            [System.ComponentModel.Description("移动")]
            Move,
            [System.ComponentModel.Description("料车调出")]
            FeederCallOut,
            [System.ComponentModel.Description("料车回库")]
            FeederBackLoc,
            [System.ComponentModel.Description("余料回库")]
            ResidualMaterialBackLoc,
            [System.ComponentModel.Description("空容器返库")]
            EmptyContainerReturnLoc,
            [System.ComponentModel.Description("订单箱移动")]
            CaseMove,
            [System.ComponentModel.Description("料车移动")]
            CarMove,
            [System.ComponentModel.Description("合盘")]
            MergeLpn,
            [System.ComponentModel.Description("料车发货")]
            CarShipping,
            [System.ComponentModel.Description("订单料车调出")]
            OrderFeederCallOut,
            [System.ComponentModel.Description("库存料车移动")]
            InvFeederMove,
            [System.ComponentModel.Description("整托盘调出")]
            WholeLpnCallOut,
            [System.ComponentModel.Description("整托盘回库")]
            WholeLpnBackLoc,
            [System.ComponentModel.Description("空托叠盘")]
            EmptyTray,
            [System.ComponentModel.Description("上架")]
            Putaway,
            [System.ComponentModel.Description("点对点入库")]
            PointToPointReceipt,
            [System.ComponentModel.Description("配送线边")]
            DistributionLineNearby,
            /// <summary>
            /// The member name is RoughcastAGVReceipt, while the operation registered above is the
            /// separate literal "RoughcastAGVReceiptLpn".
            /// </summary>
            [System.ComponentModel.Description("毛坯库AGV入库")]
            RoughcastAGVReceipt,
            [System.ComponentModel.Description("拣货")]
            Pick,
        }
    }
}
