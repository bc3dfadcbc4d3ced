/*
 * Builds device tasks from inventory move lines when only the move's order ID is at hand: the
 * master is a plain string and the data a list of inv_move_detail. IsValid requires a non-null
 * string and a non-empty list. GetOrderInfo fills only OrderId and leaves the external ID unset.
 * Each move line becomes one detail.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InvMove
{
    public class OutawayTask : SendDeviceInteractiveTaskBase
    {
        public OutawayTask(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// 生成调度任务前的数据,验证方法
        /// </summary>
        /// <typeparam name="TMaster"></typeparam>
        /// <typeparam name="TData"></typeparam>
        /// <param name="master"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var orderId = master as string;
            var details = data as List<inv_move_detail>;
            // Any master that is not a string, such as an inv_move object, fails this check.
            return orderId != null && details != null && details.Count > 0;
        }

        /// <summary>
        /// 生成单据相关信息
        /// </summary>
        /// <typeparam name="TMaster"></typeparam>
        /// <param name="master"></param>
        /// <returns></returns>
        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var orderId = master as string;
            return new OrderInfo()
            {
                OrderId = orderId,
            };
        }

        /// <summary>
        /// 生成详情
        /// </summary>
        /// <typeparam name="TData"></typeparam>
        /// <param name="data"></param>
        /// <returns></returns>
        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // DETAIL_ID is the move ID, so all details from one move share it, and only
            // DETAIL_LINE_ID and ORDER_LINE_ID, both taken from LINE_ID, tell them apart. A null
            // MOVE_QTY becomes 0.
            return (data as List<inv_move_detail>).Select(n => new device_interactive_task_detail()
            {
                ORDER_ID = n.MOVE_ID,
                OWNER_ID = n.OWNER_ID,
                SKU_ID = n.SKU_ID,
                SKU_NAME = n.SKU_NAME,
                LOC = n.LOC,
                LPN_ID = n.LPN_ID,
                CASE_ID = n.CASE_ID,
                TO_LOC = n.TO_LOC,
                TO_LPN_ID = n.TO_LPN_ID,
                TO_CASE_ID = n.TO_CASE_ID,
                TASK_QTY = n.MOVE_QTY.GetValueOrDefault(),
                DETAIL_ID = n.MOVE_ID,
                DETAIL_LINE_ID = n.LINE_ID,
                ORDER_LINE_ID = n.LINE_ID
            }).ToList();
        }
    }
}
