/*
 * Turns a list of ApiLpnResetTaskDTO lines into device task details for an LPN reset, without
 * using any master record.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api.SolnoRen;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.LpnReset
{
    public class LpnResetTask : SendDeviceInteractiveTaskBase
    {
        public LpnResetTask(IWmsWorkContext unity) : base(unity)
        {
        }

        #region 重写

        /// <summary>
        /// No order is tied to this task, so an empty OrderInfo is returned.
        /// </summary>
        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            return new OrderInfo();
        }

        /// <summary>
        /// The master is ignored; only a non-empty ApiLpnResetTaskDTO list passes.
        /// </summary>
        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            if (data is List<ApiLpnResetTaskDTO> apiLpnResetTaskDTOs
                && apiLpnResetTaskDTOs.Count > 0)
            {
                return true;
            }
            return false;
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // Source LPN, case ids and TO_CASE_ID are fixed at "N/A", and a null or empty
            // TO_LPN_ID also becomes "N/A". Quantity is one and detail ids are null. Both UDF
            // fields carry the same fixed label. Owner, SKU and locations pass through as given,
            // nulls included.
            return (data as List<ApiLpnResetTaskDTO>).Select(n => new device_interactive_task_detail
            {
                OWNER_ID = n.OWNER_ID,
                SKU_ID = n.SKU_ID,
                SKU_NAME = n.SKU_NAME,
                LOC = n.LOC,
                LPN_ID = "N/A",
                CASE_ID = "N/A",
                TO_LOC = n.TO_LOC,
                TO_LPN_ID = string.IsNullOrEmpty(n.TO_LPN_ID) ? "N/A" : n.TO_LPN_ID,
                TO_CASE_ID = "N/A",
                TASK_QTY = decimal.One,
                DETAIL_ID = null,
                DETAIL_LINE_ID = null,
                DITD_UDF1 = "空托回流",  //后面三方对接使用此处作区分
                DITD_UDF2 = "空托回流", //后面三方对接使用此处作区分
            }).ToList();
        }

        #endregion 重写
    }
}
