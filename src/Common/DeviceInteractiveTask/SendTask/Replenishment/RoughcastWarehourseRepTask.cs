/*
 * Builds a one-line device task by copying selected fields from an existing
 * device_interactive_task_detail, or from the first of a sequence of them. IsValid accepts
 * anything and the order info is empty. FillTask copies the device type when the master is a
 * device_interactive_task, and the shipping-port flag is overridden to true.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Replenishment
{
    /// <summary>
    /// 设备交互任务管理类 - 补货（毛坯仓库）
    /// </summary>
    public class RoughcastWarehourseRepTask : SendDeviceInteractiveTaskBase
    {
        public RoughcastWarehourseRepTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            return true;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            return new OrderInfo();
        }

        protected override void FillTask<TMaster>(TMaster master, device_interactive_task task)
        {
            var dit = master as device_interactive_task;

            // A master that is null or of any other type leaves the task unchanged.
            if (dit == default)
            {
                return;
            }

            task.DEVICE_TYPE = dit.DEVICE_TYPE;
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // Only owner, SKU, locations, LPN and quantity carry over into a fresh detail, and the
            // case id is set to an empty string. Ids, target LPN and target case stay unset. Data
            // of another type, or an empty sequence, makes First throw.
            var dto = data as device_interactive_task_detail ?? (data as IEnumerable<device_interactive_task_detail>).First();

            return new List<device_interactive_task_detail>
            {
                new SCM.WMS7.Model.Models.device_interactive_task_detail
                {
                    OWNER_ID = dto.OWNER_ID,
                    SKU_ID = dto.SKU_ID,
                    SKU_NAME = dto.SKU_NAME,
                    LOC = dto.LOC,
                    LPN_ID = dto.LPN_ID,
                    TO_LOC = dto.TO_LOC,
                    TASK_QTY = dto.TASK_QTY,
                    CASE_ID = "",
                },
            };
        }

        protected override bool IsAssignShippingPortNoLimit => true;
    }
}
