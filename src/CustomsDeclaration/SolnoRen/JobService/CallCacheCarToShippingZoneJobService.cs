/*
 * Finds material-cart shipping containers whose shipping orders match the request's filters, then
 * for each one creates a car-shipping device task, sets the container's SCONTAINER_UDF16 to "Y"
 * and sets its converge location's status to 10. Handle must fill the filter list fields before
 * calling GetMatchedShippingContainerInfos, which reads them. That method narrows step by step:
 * orders, then container links, then containers, then converge locations. It throws a
 * BusinessException as soon as any step finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    /// <summary>
    /// 记录日志、校验数据并调用小车进出库区职能服务
    /// </summary>
    public class CallCacheCarToShippingZoneJobService : BaseJobService<CallCacheCarToShippingZoneRequestDTO>
    {
        /// <summary>
        /// 出库单号列表
        /// </summary>
        private List<string> shippingOrderIdList;

        /// <summary>
        /// 出库单状态列表
        /// </summary>
        private List<int> shippingOrderStatusList;

        /// <summary>
        /// LPN列表
        /// </summary>
        private List<string> lpnList;

        /// <summary>
        /// 级别
        /// </summary>
        private List<string> udf10List;

        /// <summary>
        /// 班次
        /// </summary>
        private List<string> udf1List;

        public CallCacheCarToShippingZoneJobService(IWmsWorkContext unityContainer) : base (unityContainer)
        {
        }

        /// <summary>
        /// 处理作业
        /// </summary>
        protected override void Handle()
        {
            // An empty LPN, order id, UDF1 or UDF10 list means no filter on that column. An empty
            // status list leaves no order able to match, so the query later throws "没有查询到匹配的出库单".
            lpnList = SplitStringToList(request.LPN);
            shippingOrderIdList = SplitStringToList(request.ShippingOrderIds);
            // Convert.ToInt32 throws if any status entry is not a whole number, so the job fails
            // before any database query.
            shippingOrderStatusList = SplitStringToList(request.ShippingOrderStatus)
                .Select(x => Convert.ToInt32(x))
                .ToList();
            udf1List = SplitStringToList(request.UDF1);
            udf10List = SplitStringToList(request.UDF10);
           //校验数据
            var matchedShippingContainerInfos = GetMatchedShippingContainerInfos();
            // Each matched container gets exactly one device task, and that task carries one
            // detail per matched order.
            matchedShippingContainerInfos.ForEach(info =>
            {
                //创建设备任务
                var requestApi = new UDFSettingDTO()
                {
                    UDF1 = "COT002",
                    UDF2 = "4",
                    UDF3 = "E",
                };
                // Example: container with LPN L1 at converge location C1 holding matched orders A
                // and B gives two details, both with LPN_ID L1 and LOC C1. Each detail's TO_LOC is
                // its own order's SO_UDF2.
                var taskDetails = info.ShippingOrderList.Select(order => new DeviceLpnTaskDetailDTO
                {
                    ORDER_ID = order.SHIPPING_ORDER_ID,
                    LPN_ID = info.LPN,
                    LOC = info.LocationConvergeId,
                    TO_LOC = order.SO_UDF2,
                }).ToList();
                lpnDeviceTaskService.CreateTask(LpnDeviceInteractiveTask.Operate.CarShipping, requestApi, taskDetails, null);

                //更新料车
                var shippingContainer = info.ShippingContainer;
                // Setting "Y" keeps this container out of later runs, because the container query
                // skips rows whose SCONTAINER_UDF16 is "Y".
                shippingContainer.SCONTAINER_UDF16 = "Y";
                // The container and converge entities come from tracked queries, so these changes
                // are made on objects held by dbContext.
                shippingContainer.AutoFillModelData(unityContainer);

                //更新集货
                var locConverge = info.LocationConverge;
                locConverge.LOC_CONVERGE_STATUS = 10;
                locConverge.AutoFillModelData(unityContainer);
            });

        }

        /// <summary>
        /// 匹配出库容器信息
        /// </summary>
        private List<MatchedShippingContainerInfo> GetMatchedShippingContainerInfos()
        {
            // The order query always filters by status. Order id, UDF1 (shift) and UDF10 (level)
            // filter only when their lists are non-empty.
            AddLog($"查询数据");
            //获取出库单
            var matchedOrders = dbContext.v_shipping_list.AsNoTracking().Where(shippingOrder => shippingOrderStatusList.Contains(shippingOrder.ORDER_STATUS_SC) //出库单为匹配状态
                               && (shippingOrderIdList.Any() ? shippingOrderIdList.Contains(shippingOrder.SHIPPING_ORDER_ID) : true)
                               && (udf1List.Any() ? udf1List.Contains(shippingOrder.SO_UDF1) : true)//班次
                               && (udf10List.Any() ? udf10List.Contains(shippingOrder.SO_UDF10) : true))//级别
                .ToList();

            if (matchedOrders == null || matchedOrders.Count <= 0)
                throw new BusinessException($"没有查询到匹配的出库单");

            // Holding these ids lets the detail query below keep only links to orders that passed
            // the filters.
            var matchedOrderIds = matchedOrders.Select(x => x.SHIPPING_ORDER_ID).ToList();

            // Each row is one container–order link. A container can appear once per order it
            // holds, so ids repeat here.
            var shippingContainerInfos = dbContext.shipping_container_detail.AsNoTracking()
                .Where(detail => matchedOrderIds.Contains(detail.SHIPPING_ORDER_ID))
                .Select(detail => new { detail.SHIPPING_CONTAINER_ID, detail.SHIPPING_ORDER_ID })
                .ToList();

            // Orders that match but have no container links stop the job here.
            if (shippingContainerInfos == null || shippingContainerInfos.Count <= 0)
                throw new BusinessException("没有查询到匹配的出库容器");

            //获取可用的容器
            var matchedShippingContainers = dbContext.shipping_container.Where(container =>
                shippingContainerInfos.Select(x => x.SHIPPING_CONTAINER_ID).Distinct().Contains(container.SHIPPING_CONTAINER_ID)
                && container.SCONTAINER_UDF18 == "料车"
                && container.SCONTAINER_UDF16 != "Y" //料车未使用
                && !string.IsNullOrWhiteSpace(container.LOC_CONVERGE) //仓储系统集货位已配置
                && !string.IsNullOrWhiteSpace(container.LPN_NO) //容器存在LPN
                && (lpnList.Any() ? lpnList.Contains(container.LPN_NO) : true) //筛选LPN
                )
                .ToList();
            if (matchedShippingContainers == null || matchedShippingContainers.Count <= 0)
                throw new BusinessException($"没有查询到匹配的出库容器");

            // Several containers can share one converge location, so this list may hold duplicate
            // ids.
            var locConvergeIds = matchedShippingContainers.Select(x => x.LOC_CONVERGE).ToList();

            // This query is tracked, unlike the order and detail queries, because Handle changes
            // these rows.
            var locConverges = dbContext.location_converge.Where(locConverge => locConvergeIds.Contains(locConverge.LOC_CONVERGE)).ToList();
            // Containers found but none of their converge locations present ends the job.
            if (locConverges == null || locConverges.Count <= 0)
                throw new BusinessException($"没有查询到匹配的集货位");

            var result = new List<MatchedShippingContainerInfo>();
            // A container is kept only if at least one matched order links to it and its converge
            // location row was found. Otherwise it is silently dropped.
            matchedShippingContainers.ForEach(x =>
            {
                var containerShippingOrderIds = shippingContainerInfos.Where(i => i.SHIPPING_CONTAINER_ID == x.SHIPPING_CONTAINER_ID).Select(i => i.SHIPPING_ORDER_ID).ToList();
                var matchedOrder = matchedOrders.Where(i => containerShippingOrderIds.Contains(i.SHIPPING_ORDER_ID)).ToList();
                // If several converge rows share the id, only the first one found is used.
                var locConverge = locConverges.FirstOrDefault(i => i.LOC_CONVERGE == x.LOC_CONVERGE);
                if (matchedOrder.Any() && locConverge != null)
                {
                    result.Add(new MatchedShippingContainerInfo()
                    {
                        ShippingContainerId = x.SHIPPING_CONTAINER_ID,
                        LocationConvergeId = x.LOC_CONVERGE,
                        LPN = x.LPN_NO,
                        ShippingOrderIds = matchedOrder.Select(i => i.SHIPPING_ORDER_ID).ToList(),
                        ShippingContainer = x,
                        LocationConverge = locConverge,
                        ShippingOrderList = matchedOrder,
                    });
                }
            });
            // Every container can be dropped by the checks above even after the earlier queries
            // succeeded, so the final list is checked again.
            if (result == null || result.Count <= 0)
                throw new BusinessException($"没有查询到匹配的出库容器数据");
            AddLog($"查询到匹配的出库容器数据{result.Count}条");
            // The JsonIgnore properties keep the entities and order rows out of this log, so only
            // ids and the LPN are written.
            AddJsonLog(JsonConvert.SerializeObject(result));
            return result;
        }

        /// <summary>
        /// Links one matched container to its converge location and the filtered orders it holds,
        /// for use by Handle.
        /// </summary>
        private class MatchedShippingContainerInfo
        {
            public string ShippingContainerId { get; set; }
            public string LocationConvergeId { get; set; }
            public string LPN { get; set; }
            public List<string> ShippingOrderIds { get; set; }
            /// <summary>
            /// These references are the objects Handle changes or reads for task details. They are
            /// excluded from JSON so the log stays small.
            /// </summary>
            [JsonIgnore]
            public shipping_container ShippingContainer { get; set; }
            [JsonIgnore]
            public location_converge LocationConverge { get; set; }
            [JsonIgnore]
            public List<v_shipping_list> ShippingOrderList { get; set; }
        }
    }
}
