/*
 * Turns one replenishment record into a single-detail device task with ReplenishMoveTask as its
 * LPN task type. The master must be a replenishment. The data may be a single replenishment or a
 * sequence of them, and only the first element is used. GetOrderInfo carries just the
 * replenishment id.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Replenishment
{
    /// <summary>
    /// 设备交互任务管理类 - 补货
    /// </summary>
    public class CreateTask : SendDeviceInteractiveTaskBase
    {
        public CreateTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var replenishment = master as SCM.WMS7.Model.Models.replenishment;
            if (replenishment is null)
                return false;

            // repContext is null, and the input invalid, when data is null, of another type, an
            // empty sequence, or a sequence whose first element is null.
            var repContext = data as replenishment ?? (data as IEnumerable<replenishment>)?.FirstOrDefault();
            if (repContext is null)
                return false;

            return true;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var replenishment = master as replenishment;

            return new OrderInfo
            {
                OrderId = replenishment.REPLENISHMENT_ID
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // First has no null guard, so data that would fail IsValid throws here. Any elements
            // after the first are ignored.
            var rep = data as replenishment ?? (data as IEnumerable<replenishment>).First();

            return new List<device_interactive_task_detail>
            {
                new SCM.WMS7.Model.Models.device_interactive_task_detail
                {
                    // The FROM_ fields of the replenishment become the source location, LPN and
                    // case. A missing REP_TASK_QTY gives a quantity of 0.
                    ORDER_ID = rep.REPLENISHMENT_ID,
                    OWNER_ID = rep.OWNER_ID,
                    SKU_ID = rep.SKU_ID,
                    SKU_NAME = rep.SKU_NAME,
                    LOC = rep.FROM_LOC,
                    LPN_ID = rep.FROM_LPN_ID,
                    CASE_ID = rep.FROM_CASE_ID,
                    TO_LOC = rep.TO_LOC,
                    TO_LPN_ID = rep.TO_LPN_ID,
                    TO_CASE_ID = rep.TO_CASE_ID,
                    TASK_QTY = rep.REP_TASK_QTY.GetValueOrDefault()
                }
            };
        }

        protected override bool HasLpnTaskType()
        {
            return true;
        }

        protected override DeviceDetailTaskType GetLpnTaskType()
        {
            return DeviceDetailTaskType.ReplenishMoveTask;
        }
    }
}
