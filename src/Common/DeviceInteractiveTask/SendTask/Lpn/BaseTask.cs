/*
 * Supplies the shared LPN behaviour on top of SendDeviceInteractiveTaskBase. It accepts either an
 * LPN task DTO with DTO detail lines or a stored device_interactive_task with stored detail rows.
 * It reads the order ids from the master and turns the details into device_interactive_task_detail
 * rows. PutawayTask and RoughcastAGVReceiptTask replace only the detail mapping; the empty
 * subclasses keep all three steps.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Business;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.Lpn
{
    public class BaseTask : SendDeviceInteractiveTaskBase
    {
        public BaseTask(IWmsWorkContext unity) : base(unity)
        {
        }

        #region 重写

        /// <summary>
        /// Master and detail kinds are checked separately, so a DTO master with stored detail rows
        /// also passes. An empty list, or any other type, returns false.
        /// </summary>
        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            //如果主表或从表为空，则返回false
            if ((master is DeviceLpnTaskDTO
                    || master is device_interactive_task)
                && (data is List<DeviceLpnTaskDetailDTO> deviceLpnTaskDetailDTOs && deviceLpnTaskDetailDTOs.Count > 0
                    || data is List<device_interactive_task_detail> deviceInteractiveTaskDetails && deviceInteractiveTaskDetails.Any()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A DTO master supplies its order and external order ids directly. Any other master is
        /// read as a stored device_interactive_task.
        /// </summary>
        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            if (master is DeviceLpnTaskDTO deviceLpnTask)
            {
                return new OrderInfo
                {
                    OrderId = deviceLpnTask.ORDER_ID,
                    ExternalOrderId = deviceLpnTask.EXTERNAL_ORDER_ID
                };
            }
            device_interactive_task device_ = master as device_interactive_task;
            return new OrderInfo
            {
                OrderId = device_.ORDER_ID,
                ExternalOrderId = device_.EXTERNAL_ORDER_ID
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            if (data is List<DeviceLpnTaskDetailDTO> deviceLpnTaskDetailDTOs)
            {
                // DTO lines become new rows. Null text fields become empty, a missing LPN id
                // becomes the DataNull marker, and case ids always get the marker. TASK_QTY is
                // forced to one whatever the DTO says. TO_LPN_ID falls back to the raw LPN_ID, so
                // when both are null LPN_ID gets the marker while TO_LPN_ID stays null.
                return deviceLpnTaskDetailDTOs.Select(n => new device_interactive_task_detail
                {
                    OWNER_ID = n.OWNER_ID ?? string.Empty,
                    SKU_ID = n.SKU_ID ?? string.Empty,
                    SKU_NAME = n.SKU_NAME ?? string.Empty,
                    ORDER_ID = n.ORDER_ID ?? string.Empty,
                    LOC = n.LOC,
                    LPN_ID = n.LPN_ID ?? DataNull.TheNull,
                    CASE_ID = DataNull.TheNull,
                    TO_LOC = n.TO_LOC,
                    TO_LPN_ID = n.TO_LPN_ID ?? n.LPN_ID,
                    TO_CASE_ID = DataNull.TheNull,
                    TASK_QTY = decimal.One,
                    DETAIL_ID = n.DETAIL_ID,
                    DETAIL_LINE_ID = n.DETAIL_LINE_ID,
                    ORDER_LINE_ID= n.ORDER_LINE_ID
                }).ToList();
            }
            // Stored rows are normalised in place and the same list is returned. The four text
            // fields lose their nulls and TASK_QTY is reset to one. Each row is then passed to
            // CommonMethod.AutoFillModelData with the work context.
            List<device_interactive_task_detail> list = data as List<device_interactive_task_detail>;
            list.ForEach(f =>
            {
                f.OWNER_ID = f.OWNER_ID ?? string.Empty;
                f.SKU_ID = f.SKU_ID ?? string.Empty;
                f.SKU_NAME = f.SKU_NAME ?? string.Empty;
                f.ORDER_ID = f.ORDER_ID ?? string.Empty;
                f.TASK_QTY = decimal.One;
                CommonMethod.AutoFillModelData(f, unity);
            });
            return list;
        }

        #endregion 重写
    }
}
