/*
 * Sends return-to-location work described by a DeviceTaskDTO and its detail lines. Every detail's
 * source location is replaced with the outbound port found for the destination. The location
 * manager is resolved once in the constructor and is used only while building details.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Business;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.OutBound
{
    public class ReturnLocTask : SendDeviceInteractiveTaskBase
    {
        public ReturnLocTask(IWmsWorkContext unity) : base(unity)
        {
            this.locationService = unity.Resolve<ILocationManager>();
        }

        /// <summary>
        /// Set in the constructor from the work context; GenerateDetails uses it to look up the
        /// port for TO_LOC.
        /// </summary>
        private ILocationManager locationService;

        #region 重写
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
        /// Carries the putaway port along with the order and external order ids.
        /// </summary>
        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            DeviceTaskDTO deviceTask = master as DeviceTaskDTO;
            return new OrderInfo()
            {
                OrderId = deviceTask.ORDER_ID,
                ExternalOrderId = deviceTask.EXTERNAL_ORDER_ID,
                PutawayPortLoc = deviceTask.PUTAWAY_PORT_LOC
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            List<DeviceTaskDetailDTO> details = data as List<DeviceTaskDetailDTO>;
            // Guards First() below, which throws on an empty sequence.
            if (details.Count == 0) return new List<device_interactive_task_detail>();
            // Only the first line's LOC and TO_LOC are read, and the result is applied to every
            // line.
            string loc = details.First().LOC;//返库任务的loc

            string toLoc = details.First().TO_LOC;//返库任务的to_loc
            string outBoundPort = locationService.GetPutdownPortLoc(toLoc);// 通过to_loc获取出库滚道口
            // A null port keeps the first line's LOC. For example, with LOC A and TO_LOC B on the
            // first line and port P found for B, every row gets LOC P; with no port found, every
            // row gets A.
            loc = outBoundPort ?? loc;
            return details.Select(n => new device_interactive_task_detail
            {
                OWNER_ID = n.OWNER_ID,
                SKU_ID = n.SKU_ID,
                SKU_NAME = n.SKU_NAME ?? string.Empty,//返库任务里的sku_name为null的情况未知，为了避免设备获取数据为null时出现异常，将为null的情况处理成string.empty
                LOC = loc,
                LPN_ID = n.LPN_ID,
                CASE_ID = n.CASE_ID,
                TO_LOC = n.TO_LOC,
                TO_LPN_ID = n.TO_LPN_ID,
                TO_CASE_ID = n.TO_CASE_ID,
                TASK_QTY = n.TASK_QTY.GetValueOrDefault(),
            }).ToList();
        }

        #endregion 重写
    }
}
