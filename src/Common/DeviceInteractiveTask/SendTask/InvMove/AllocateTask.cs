/*
 * Turns an inventory move (inv_move) and its pick lines (inv_move_pick_detail) into one device
 * task detail per pick line. IsValid requires an inv_move master and a non-empty pick list, and
 * GetOrderInfo and GenerateDetails cast to those same types. The order info carries the move's
 * MOVE_ID and EXTERNAL_MOVE_ID.
 */
using Quantum.Framework;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InvMove
{
    public class AllocateTask : SendDeviceInteractiveTaskBase
    {
        public AllocateTask(IWmsWorkContext unity) : base(unity)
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
            var orderInfo = master as inv_move;
            var details = data as List<inv_move_pick_detail>;
            return orderInfo != null && details != null && details.Count > 0;
        }

        /// <summary>
        /// 生成单据相关信息
        /// </summary>
        /// <typeparam name="TMaster"></typeparam>
        /// <param name="master"></param>
        /// <returns></returns>
        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var orderInfo = master as inv_move;
            return new OrderInfo
            {
                OrderId = orderInfo.MOVE_ID,
                ExternalOrderId = orderInfo.EXTERNAL_MOVE_ID,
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
            // Physical actual locations take priority over planned ones. LOC is PHYSICS_ACTUAL_LOC
            // unless it is null, and TO_LOC is chosen the same way from PHYSICS_ACTUAL_TO_LOC; for
            // example, planned A with actual B sends B. The pick line's GUID becomes DETAIL_ID,
            // its LINE_ID fills both line fields, and a null MOVE_QTY becomes 0.
            return (data as List<inv_move_pick_detail>).Select(n => new device_interactive_task_detail()
            {
                ORDER_ID = n.MOVE_ID,
                OWNER_ID = n.OWNER_ID,
                SKU_ID = n.SKU_ID,
                SKU_NAME = n.SKU_NAME,
                LOC = n.PHYSICS_ACTUAL_LOC ?? n.LOC,
                LPN_ID = n.LPN_ID,
                CASE_ID = n.CASE_ID,
                TO_LOC = n.PHYSICS_ACTUAL_TO_LOC ?? n.TO_LOC,
                TO_LPN_ID = n.TO_LPN_ID,
                TO_CASE_ID = n.TO_CASE_ID,
                TASK_QTY = n.MOVE_QTY.GetValueOrDefault(),
                DETAIL_ID = n.GUID,
                DETAIL_LINE_ID = n.LINE_ID,
                ORDER_LINE_ID = n.LINE_ID
            }).ToList();
        }
    }
}
