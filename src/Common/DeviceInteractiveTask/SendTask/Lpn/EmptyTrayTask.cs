/*
 * Builds device task details for empty-tray work from a DeviceTaskDTO and its DeviceTaskDetailDTO
 * lines, replacing all three steps of BaseTask.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class EmptyTrayTask : BaseTask
    {
        public EmptyTrayTask(IWmsWorkContext unity) : base(unity)
        {
        }

        #region 重写

        /// <summary>
        /// Only this DTO pair is accepted, unlike BaseTask, so stored task rows or an empty list
        /// return false.
        /// </summary>
        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            //如果订单为空或详细拣选单内容为空，则返回false
            if (master is DeviceTaskDTO deviceTask
                && data is List<DeviceTaskDetailDTO> deviceTaskDetail
                && deviceTaskDetail.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the order id is carried over; the other OrderInfo fields are left unset.
        /// </summary>
        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            DeviceTaskDTO deviceTask = master as DeviceTaskDTO;
            return new OrderInfo()
            {
                OrderId = deviceTask.ORDER_ID
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            List<DeviceTaskDetailDTO> details = data as List<DeviceTaskDetailDTO>;
            // Unlike BaseTask, the quantity comes from the DTO, and a null quantity gives 0.
            // Missing case ids become empty strings rather than the DataNull marker, and LPN_ID
            // passes through as it is. No detail or line ids are copied.
            return details.Select(n => new device_interactive_task_detail
            {
                OWNER_ID = n.OWNER_ID ?? string.Empty,
                SKU_ID = n.SKU_ID ?? string.Empty,
                SKU_NAME = n.SKU_NAME ?? string.Empty,//返库任务里的sku_name为null的情况未知，为了避免设备获取数据为null时出现异常，将为null的情况处理成string.empty
                ORDER_ID = n.ORDER_ID ?? string.Empty,
                LOC = n.LOC,
                LPN_ID = n.LPN_ID,
                CASE_ID = n.CASE_ID ?? string.Empty,
                TO_LOC = n.TO_LOC,
                TO_LPN_ID = n.TO_LPN_ID ?? n.LPN_ID,
                TO_CASE_ID = n.TO_CASE_ID ?? string.Empty,
                TASK_QTY = n.TASK_QTY.GetValueOrDefault()
            }).ToList();
        }

        #endregion 重写

    }
}
