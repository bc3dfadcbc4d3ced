/*
 * Builds a one-line device task from a ShippingPickDetailQueryDTO, or from the first of a sequence
 * of them. IsValid accepts everything and the order info is empty, so bad input surfaces only in
 * GenerateDetails.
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
    /// 设备交互任务管理类 - 收货补货
    /// </summary>
    public class PelrirelReceiveRepTask : SendDeviceInteractiveTaskBase
    {
        public PelrirelReceiveRepTask(IWmsWorkContext unity) : base(unity)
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

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // If data is of neither type, the sequence cast is null and First throws
            // ArgumentNullException. An empty sequence throws InvalidOperationException.
            var dto = data as ShippingPickDetailQueryDTO ?? (data as IEnumerable<ShippingPickDetailQueryDTO>).First();

            return new List<device_interactive_task_detail>
            {
                new SCM.WMS7.Model.Models.device_interactive_task_detail
                {
                    // The quantity comes from SHIPPED_QTY, or 0 when unset, and the case id is an
                    // empty string. The pick's two user fields are copied. No order id or target
                    // LPN is set.
                    OWNER_ID = dto.OWNER_ID,
                    SKU_ID = dto.SKU_ID,
                    SKU_NAME = dto.SKU_NAME,
                    LOC = dto.LOC,
                    LPN_ID = dto.LPN_ID,
                    TO_LOC = dto.TO_LOC,
                    TASK_QTY = dto.SHIPPED_QTY.GetValueOrDefault(),
                    CASE_ID = "",
                    DITD_UDF1 = dto.PICK_UDF1,
                    DITD_UDF2 = dto.PICK_UDF2
                },
            };
        }
    }
}
