/*
 * Lists the inventory-move module's six device-task operations with their data sources. Allocate
 * and AGVCarry use inv_move_pick_detail, Outaway uses inv_move_detail, FeedCarContainer and
 * EmptyContainer use container, and the last entry reads inv_lot_loc_lpn_case.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public class InvMoveDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        public InvMoveDeviceInteractiveTask(IWmsWorkContext unity) : base(unity)
        {
        }

        public override Module Module => Module.InvMove;

        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>()
            {
                new OperationInfo()
                {
                    // The final entry takes its operation name from
                    // DeviceTaskType.MoveRestricted.Code() rather than a literal, so it follows
                    // whatever code that enum member yields.
                    Operation="Allocate",
                    DataSource="inv_move_pick_detail"
                },
                new OperationInfo()
                {
                    Operation="Outaway",
                    DataSource="inv_move_detail"
                },
                new OperationInfo()
                {
                    Operation="FeedCarContainer",
                    DataSource="container"
                },
                new OperationInfo()
                {
                    Operation="EmptyContainer",
                    DataSource="container"
                },
                new OperationInfo()
                {
                    Operation="AGVCarry",
                    DataSource="inv_move_pick_detail"
                },
                new OperationInfo()
                {
                    Operation=DeviceTaskType.MoveRestricted.Code(),
                    DataSource="inv_lot_loc_lpn_case"
                }
            };
        }
    }
}
