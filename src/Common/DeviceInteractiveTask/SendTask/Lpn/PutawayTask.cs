/*
 * Keeps BaseTask's validation and order lookup for putaway, but maps DTO detail lines its own way.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class PutawayTask : BaseTask
    {
        public PutawayTask(IWmsWorkContext unity) : base(unity)
        {
        }

        #region 重写

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // Differs from BaseTask in two ways. TASK_QTY is taken from the DTO instead of being
            // fixed at one. CASE_ID is copied, with the DataNull marker when it is null, and
            // TO_CASE_ID falls back to the raw CASE_ID just as TO_LPN_ID does to LPN_ID.
            return (data as List<DeviceLpnTaskDetailDTO>).Select(n => new device_interactive_task_detail
            {
                OWNER_ID = n.OWNER_ID ?? string.Empty,
                SKU_ID = n.SKU_ID ?? string.Empty,
                SKU_NAME = n.SKU_NAME ?? string.Empty,
                ORDER_ID = n.ORDER_ID ?? string.Empty,            
                LOC = n.LOC,
                LPN_ID = n.LPN_ID ?? DataNull.TheNull,
                CASE_ID = n.CASE_ID ?? DataNull.TheNull,
                TO_LOC = n.TO_LOC,
                TO_LPN_ID = n.TO_LPN_ID ?? n.LPN_ID,
                TO_CASE_ID = n.TO_CASE_ID ?? n.CASE_ID,
                TASK_QTY = n.TASK_QTY,
                DETAIL_ID = n.DETAIL_ID,
                DETAIL_LINE_ID = n.DETAIL_LINE_ID,
                ORDER_LINE_ID = n.ORDER_LINE_ID
            }).ToList();
        }

        #endregion 重写
    }
}
