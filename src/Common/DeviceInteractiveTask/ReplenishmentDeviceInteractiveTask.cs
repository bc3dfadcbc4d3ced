/*
 * Defines the replenishment module's device task. It reports Module.Replenishment and lists three
 * operations, all reading the replenishment table. It also extends SendTask so that after the base
 * call it starts over with a fresh task unless devices were found.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    using Quantum.Framework;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy;
    using System.Collections.Generic;

    /// <summary>
    /// 补货设备任务
    /// </summary>
    public class ReplenishmentDeviceInteractiveTask : DeviceInteractiveTaskBase
    {
        public ReplenishmentDeviceInteractiveTask(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override void SendTask<TMaster, TData>(string operation, TMaster master, TData data)
        {
            base.SendTask<TMaster, TData>(operation, master, data);

            // 对于订单类型的数据， 如果没生成设备任务则直接返回；
            // 其他类型的数据，还需要生成可用设备任务
            if (HasEquipment == true)  return;

            // Any HasEquipment value other than true reaches this call. It is the same reset the
            // strategy base issues between per-order groups.
            this.ResetToForNewTask();
        }

        public override Module Module => Module.Replenishment;

        protected override List<OperationInfo> InitOperationInfos()
        {
            return new List<OperationInfo>()
            {
                new OperationInfo { Operation = Operator.Create, DataSource = "replenishment" },
                new OperationInfo { Operation = Operator.PelrirelReceiveRep, DataSource = "replenishment" },
                new OperationInfo { Operation = Operator.RoughcastWarehourseRep, DataSource = "replenishment" }
            };
        }
    }
}
