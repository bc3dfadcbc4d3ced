/*
 * Creates case-move device tasks for the shipping orders of a finished outbound stock-up task.
 * Handle splits the task's comma-separated ORDER_ID and sets up two lazily loaded lists, pick info
 * and shipping containers, that all orders share. For each order whose pick info says Picked, the
 * containers are grouped by LPN_NO and one CaseMove task is created per LPN through the LPN device
 * task service. The source location depends on the CountryOfOrigin of the device task setting
 * chosen in the constructor. Orders without pick info or containers are logged and skipped.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Transaction;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    public partial class OutBoundStockUpCompletedEvent : BaseEvent
    {
        private List<string> shippingOrderIds;
        /// <summary>
        /// Lazy so each list is loaded once, on first use, and then reused for every order in the
        /// task.
        /// </summary>
        private Lazy<List<dynamic>> shippingOrderPickInfos;
        private Lazy<List<ShippingContainerInfo>> shippingContainerInfos;
        private DeviceTaskInformation deviceTaskOtherInfo;
        private string currentTaskType;


        public OutBoundStockUpCompletedEvent(EventArgs args) : base(args)
        {
            // The task type comes from the detail the matcher qualified (DITD_UDF1 has a setting and
            // DITD_UDF3 is "E"), else the first detail's DITD_UDF1; with no details it is null.
            currentTaskType = task.Details.FirstOrDefault(d => d.DITD_UDF3 == "E" && DeviceTaskSetting.Get(s => s.TaskType == d.DITD_UDF1) != null)?.DITD_UDF1
                ?? task.Details.FirstOrDefault()?.DITD_UDF1;
            // Looked up with the same task type; GetLoc later reads its CountryOfOrigin.
            deviceTaskOtherInfo = DeviceTaskSetting.Get(d => d.TaskType == currentTaskType);
        }

        protected override void Handle()
        {
            AddLog($"当前任务中的出库单[{task.ORDER_ID}]");
            // For example "A,B" gives ["A","B"], and a single id gives a one-element list.
            shippingOrderIds = task.ORDER_ID.Split(",").ToList();
            // These must be set before the loop, because GetShippingOrderPickInfo and
            // GetShippingContainer read their Value.
            shippingOrderPickInfos = new Lazy<List<dynamic>>(GetShippingOrderPickInfos);
            shippingContainerInfos = new Lazy<List<ShippingContainerInfo>>(GetShippingContainerInfos);

            shippingOrderIds.ForEach(orderId =>
            {
                AddLog($"执行出库单[{orderId}]处理逻辑");
                var pickInfo = GetShippingOrderPickInfo(orderId);
                if (pickInfo != null)
                {
                    // Picked is resolved at run time on the dynamic row; an order that is not
                    // fully picked gets no task.
                    if (pickInfo.Picked)
                    {
                        CreateDeviceInteractiveTask(orderId);
                    }
                    else
                    {
                        AddLog("当前出库单没有拣货完成");
                    }
                }
            });
        }

        private void CreateDeviceInteractiveTask(string shippingOrderId)
        {
            var containers = GetShippingContainer(shippingOrderId);
            if (containers == null || containers.Count <= 0)
            {
                return;
            }

            // One entry per distinct LPN_NO. For example, three containers on L1 and one on L2
            // give two entries, so two tasks.
            var lpnNoToContainers = containers
                .GroupBy(a => new { a.LPN_NO })
                .ToDictionary(k => k.Key, v => v.ToList());

            foreach (var kv in lpnNoToContainers)
            {
                // Only the first container of each group supplies the source location and the
                // logged ids.
                var container = kv.Value.First();
                AddLog($"查询到出库单[{shippingOrderId}]匹配的出库容器[{container.SHIPPING_CONTAINER_ID}]匹配的出库容器LPN_NO[{container.LPN_NO}]");
                var udfSetting = new UDFSettingDTO
                {
                    UDF1 = "CMV003",
                    UDF2 = "4",
                    UDF3 = "E",
                };

                var taskDetail = new DeviceLpnTaskDetailDTO
                {
                    LOC = GetLoc(container),
                    TO_LOC = "E-XN-03-01",
                    LPN_ID = container.LPN_NO,
                    ORDER_ID = shippingOrderId
                };
                // Called once per LPN; the UDF values and the target location are fixed literals.
                lpnDeviceTaskService.CreateTask(LpnDeviceInteractiveTask.Operate.CaseMove, udfSetting, taskDetail, null);
            }
        }

        /// <summary>
        /// Returns the container's LOC_CONVERGE for "HDRJX", a fixed location for "SJJX", and an
        /// empty string for any other CountryOfOrigin.
        /// </summary>
        private string GetLoc(shipping_container container)
        {
            string loc = string.Empty;
            if (deviceTaskOtherInfo.CountryOfOrigin == "HDRJX")
            {
                loc = container.LOC_CONVERGE;
            }
            else if (deviceTaskOtherInfo.CountryOfOrigin == "SJJX")
            {
                loc = "E-XN-03-03";
            }
            return loc;
        }

        /// <summary>
        /// Returns the first pick row whose ShippingOrderId matches. Returns null when the list is
        /// null or has no match; only the missing match is logged.
        /// </summary>
        private dynamic GetShippingOrderPickInfo(string shippingOrderId)
        {
            if (shippingOrderPickInfos.Value != null)
            {
                var result = shippingOrderPickInfos.Value.FirstOrDefault(o => o.ShippingOrderId == shippingOrderId);
                if (result == null)
                {
                    AddLog($"没有找到出库订单[{shippingOrderId}]拣货信息");
                    return null;
                }

                return result;
            }
            return null;
        }

        /// <summary>
        /// Returns the matching entry's containers only when there are some, else null, so
        /// CreateDeviceInteractiveTask creates no tasks for that order.
        /// </summary>
        private List<shipping_container> GetShippingContainer(string shippingOrderId)
        {
            if (shippingContainerInfos.Value != null)
            {
                AddLog($"查找出库订单[{shippingOrderId}]匹配的发货容器");
                var result = shippingContainerInfos.Value.FirstOrDefault(c => c.ShippingOrderId == shippingOrderId);
                if (result != null && result.ShippingContainers != null && result.ShippingContainers.Any())
                {
                    return result.ShippingContainers;
                }
                AddLog($"没有找到出库订单[{shippingOrderId}]匹配的发货容器");
            }
            return null;
        }


        /// <summary>
        /// Pairs a shipping order id with its containers; it is the element type of the lazily
        /// loaded container list.
        /// </summary>
        class ShippingContainerInfo
        {
            public string ShippingOrderId { get; set; }
            public List<shipping_container> ShippingContainers { get; set; }
        }
    }
}
