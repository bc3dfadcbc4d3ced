/*
 * Assigns an idle cart from the asset containers to each matching outbound order, then queues
 * device tasks that bring the cart to the merge zone and merge the order's pallets onto it. Handle
 * first turns the request's string fields into filter lists. GetMatchedShippingOrderList loads the
 * orders with their transport rows, GetAssetsManagerContainer loads candidate carts by trailer
 * owner, and GetShippingContainers loads each order's LPN-bearing outbound containers. Each order
 * is then handled on its own: a cart whose CONTAINER_TYPE equals the order's TRAILER_OWNER is
 * marked as picking and written as the transport's trailer number. A car-move task and one merge
 * task per LPN are then created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    public partial class CallEmptyCarToMergeZoneJobService : BaseJobService<CallEmptyCarToMergeZoneRequestDTO>
    {
        /// <summary>
        /// Resolves the service that Handle uses to create the empty outbound container for each
        /// assigned cart.
        /// </summary>
        public CallEmptyCarToMergeZoneJobService(IWmsWorkContext unityContainer) : base(unityContainer)
        {
            shippingContainerService = unityContainer.Resolve<IShippingContainerServiceNew>();
        }

        /// <summary>
        /// 出库单号列表
        /// </summary>
        private List<string> shippingOrderIdList;

        /// <summary>
        /// 出库单状态列表
        /// </summary>
        private List<int> shippingOrderStatusList;

        /// <summary>
        /// 合盘代码
        /// </summary>
        private List<string> udf10List;

        /// <summary>
        /// 送达方式
        /// </summary>
        private List<string> udf11List;

        private IShippingContainerServiceNew shippingContainerService;

        protected override void Handle()
        {
            // An empty order id, UDF10 or UDF11 list means no filter on that field in
            // GetMatchedShippingOrderList. The status list is always applied, so an empty status
            // list matches no order.
            shippingOrderIdList = SplitStringToList(request.ShippingOrderIds);
            // Convert.ToInt32 throws on a non-numeric status, and since this runs outside the
            // per-order try, it ends the whole job.
            shippingOrderStatusList = SplitStringToList(request.ShippingOrderStatus).Select(x => Convert.ToInt32(x)).ToList();
            udf10List = SplitStringToList(request.UDF10);
            udf11List = SplitStringToList(request.UDF11);
            var shippingOrderList = GetMatchedShippingOrderList();
            var trailerOwnerList = shippingOrderList.Select(o => o.ShippingTransport.TRAILER_OWNER).ToList();
            // Throws when no cart is found at all, which stops Handle before any order is touched.
            var containerList = GetAssetsManagerContainer(trailerOwnerList);
            var shippingContainers = GetShippingContainers(shippingOrderList.Select(o => o.ShippingOrderId).ToList());
            // Each order runs in its own try, so a failure goes to AddErrorLog and the loop moves
            // on to the next order. Steps already done for the failing order are not undone here.
            foreach (var matchedList in shippingOrderList)
            {
                try
                {
                    var shippingOrder = matchedList.ShippingOrder;
                    var shippingTransport = matchedList.ShippingTransport;
                    AddLog("出库单[" + shippingOrder.SHIPPING_ORDER_ID + "," + "车主" + shippingOrder.TRAILER_OWNER + "]逻辑处理");
                    // The in-memory status check also keeps a cart from being given out twice,
                    // because the status is set to 1030 below. For example, with two orders of
                    // owner X and one cart of type X, the second order finds nothing and throws.
                    var matchedContainer =
                        containerList.FirstOrDefault(x => x.CONTAINER_TYPE == shippingOrder.TRAILER_OWNER && x.CONTAINER_LOAD_STATUS_SC == "10");
                    if (matchedContainer == null)
                    {
                        throw new BusinessException("出库单[" + shippingOrder.SHIPPING_ORDER_ID + "]没有找到" +
                                                    C.R("CONTAINER_TYPE") + "[" + shippingOrder.TRAILER_OWNER + "]" + C.R("CONTAINER_LOAD_STATUS_SC") + "[在库空载]的资产容器");
                    }

                    AddLog("匹配到资产容器[" + matchedContainer.CONTAINER_ID + "]");
                    AddLog("更新资产容器[" + matchedContainer.CONTAINER_ID + "]为拣货状态");
                    matchedContainer.CONTAINER_LOAD_STATUS_SC = "1030";
                    CommonMethod.AutoFillModelData(matchedContainer, unityContainer, autoCreated: false);
                    AddLog("更新出库单[" + shippingOrder.SHIPPING_ORDER_ID + "]车号[" + shippingOrder.TRAILER_NUMBER
                           + " -> " + matchedContainer.CONTAINER_ID + "]");
                    // The transport row comes from a tracked query, so this edit is on a tracked
                    // entity. The order row comes from the AsNoTracking view and keeps its blank
                    // TRAILER_NUMBER.
                    shippingTransport.TRAILER_NUMBER = matchedContainer.CONTAINER_ID;
                    CommonMethod.AutoFillModelData(shippingTransport, unityContainer, autoCreated: false);
                    AddLog("生成开放状态明细为空的出库容器");
                    // The new container's LPN_NO is the cart id, the same id used below as the
                    // merge target.
                    shippingContainerService.Create(new DTO.Edit.ShippingContainerEditDTO
                    {
                        LPN_NO = matchedContainer.CONTAINER_ID,
                        SCONTAINER_UDF18 = "料车",
                        CUSTOMER_ID = shippingOrder.CUSTOMER_ID,
                        CUSTOMER_NAME = shippingOrder.CUSTOMER_NAME,
                        CONTAINER_CREATION_MODE = "30"
                    });
                    AddLog("创建WCS设备任务：呼叫料车前往合盘区");
                    // The cart is sent to E-XN-03-02, the same location the merge tasks use as
                    // TO_LOC.
                    CreateCarMoveDeviceTask(matchedContainer);
                    AddLog("创建WCS设备任务：创建合盘任务");
                    // Throws unless SO_UDF10 is 1 and SO_UDF11 is E. By then the cart has already
                    // been reserved, reassigned and sent, and only the merge tasks are skipped.
                    CheckOrderNeedCreateMergeLpnDeviceTask(shippingOrder);
                    var containerDetail = shippingContainers.FirstOrDefault(x => x.ShippingOrderId == shippingOrder.SHIPPING_ORDER_ID)?.ShippingContainers;
                    // GetShippingContainers returns an entry for every order id, so the empty-list
                    // check is what catches orders without LPN-bearing containers.
                    if (containerDetail == null || containerDetail.Count <= 0)
                    {
                        throw new BusinessException("没有查询到出库单[" + shippingOrder.SHIPPING_ORDER_ID + "]匹配的出库容器");
                    }

                    var tolpnId = matchedContainer.CONTAINER_ID;
                    // Distinct, so several containers that share one LPN give a single merge task.
                    var lpnIdList = containerDetail.Select(a => a.LPN_NO).Distinct().ToList();
                    foreach (var lpnIdtemp in lpnIdList)
                    {
                        AddLog("查询到出库单[" + shippingOrder.SHIPPING_ORDER_ID + "]匹配的出库容器LPN_NO[" + lpnIdtemp + "]");
                        AddLog("创建合盘WCS任务出库单[" + shippingOrder.SHIPPING_ORDER_ID + "]LPN[" + lpnIdtemp + "]TO_LPN[" + tolpnId + "]");
                        CreateMergeLpnDeviceTask(lpnIdtemp, tolpnId);
                    }
                }
                catch (Exception ex)
                {
                    AddErrorLog(ex.Message);
                }
            }
        }

        /// <summary>
        /// 检查出库单是否需要创建合盘设备任务
        /// </summary>
        /// <param name="order"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckOrderNeedCreateMergeLpnDeviceTask(v_shipping_list order)
        {
            // Both values must match; the status appears only in the message.
            if (order.SO_UDF10 != "1" || order.SO_UDF11 != "E")
            {
                throw new BusinessException($"出库单[{order.SHIPPING_ORDER_ID}]UDF10[{order.SO_UDF10}]UDF11[{order.SO_UDF11}]状态[{order.ORDER_STATUS_SC}]不符合创建合盘任务");
            }
        }

        /// <summary>
        /// 创建合盘设备任务
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="toLpnId"></param>
        private void CreateMergeLpnDeviceTask(string lpnId, string toLpnId)
        {
            var deviceArea = new DTO.Api.UDFSettingDTO
            {
                UDF1 = "CMV002",
                UDF2 = "2",
                UDF3 = "E"
            };
            // The source and target locations are fixed; only the pallet LPN and the cart id vary
            // per call.
            var deviceLpnTask = new DTO.Other.DeviceLpnTaskDetailDTO
            {
                LOC = "E-XN-03-01",
                TO_LOC = "E-XN-03-02",
                LPN_ID = lpnId,
                TO_LPN_ID = toLpnId
            };
            lpnDeviceTaskService.CreateTask(LpnDeviceInteractiveTask.Operate.MergeLpn, deviceArea, deviceLpnTask);
        }

        /// <summary>
        /// 创建小车移动设备任务
        /// </summary>
        /// <param name="container"></param>
        private void CreateCarMoveDeviceTask(container container)
        {
            var deviceArea = new DTO.Api.UDFSettingDTO
            {
                UDF1 = "CMV001",
                UDF2 = "4",
                UDF3 = "E"
            };
            // Starts from wherever the cart is recorded now.
            var deviceLpnTask = new DTO.Other.DeviceLpnTaskDetailDTO
            {
                LOC = container.CONTAINER_LOCATION,
                TO_LOC = "E-XN-03-02",
                LPN_ID = container.CONTAINER_ID
            };
            lpnDeviceTaskService.CreateTask(LpnDeviceInteractiveTask.Operate.CarMove, deviceArea, deviceLpnTask);
        }

        /// <summary>
        /// 获取匹配的出库订单及运输数据
        /// </summary>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        private List<MatchedShippingOderInfo> GetMatchedShippingOrderList()
        {
            // Each ternary turns an empty filter list into no restriction. Example: with no order
            // ids, a UDF10 list of [1] and no UDF11 list, this picks every order in a listed
            // status with SO_UDF10 of 1, no trailer number and an owner set.
            var shippingOrderList = dbContext.v_shipping_list.AsNoTracking().Where(
                order =>
                    shippingOrderStatusList.Contains(order.ORDER_STATUS_SC) //出库单状态
                    && string.IsNullOrWhiteSpace(order.TRAILER_NUMBER) //车号为空，合板参数没有指定车号
                    && !string.IsNullOrWhiteSpace(order.TRAILER_OWNER) //车主不为空
                    && (shippingOrderIdList.Any() ? shippingOrderIdList.Contains(order.SHIPPING_ORDER_ID) : true) //指定了出库单号查询
                    && (udf10List.Any() ? udf10List.Contains(order.SO_UDF10) : true) //指定了合盘代码查询
                    && (udf11List.Any() ? udf11List.Contains(order.SO_UDF11) : true) //指定了送达方式查询
            ).ToList();
            if (shippingOrderList == null || shippingOrderList.Count <= 0)
            {
                throw new BusinessException("没有获取到匹配的出库单");
            }

            var shippingOrderIds = shippingOrderList.Select(r => r.SHIPPING_ORDER_ID).ToList();
            AddLog($"获取到出库单数据{shippingOrderList.Count}条");
            AddLog("匹配的出库单[" + String.Join(",", shippingOrderIds) + "]");
            // Loaded with tracking, unlike the view above, so Handle's later TRAILER_NUMBER edits
            // land on tracked rows.
            var transports = dbContext.shipping_transport.Where(transport => shippingOrderIds.Contains(transport.SHIPPING_ORDER_ID)).ToList();
            // ShippingTransport is the first transport row for the order and is null when the
            // order has none.
            return shippingOrderList.Select(o => new MatchedShippingOderInfo
            {
                ShippingOrderId = o.SHIPPING_ORDER_ID,
                ShippingOrder = o,
                ShippingTransport = transports.FirstOrDefault(t => t.SHIPPING_ORDER_ID == o.SHIPPING_ORDER_ID),
            }).ToList();
        }

        /// <summary>
        /// 获取资产容器信息
        /// </summary>
        /// <param name="trailerOwnerList"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        private List<container> GetAssetsManagerContainer(List<string> trailerOwnerList)
        {
            AddLog("查询资产容器“正常”“在库空载”类型为" + string.Join(",", trailerOwnerList) + "的容器");
            // Tracked query, so the status change Handle makes on a matched cart lands on a
            // tracked entity. Both status codes must equal 10.
            var containerList = dbContext.container.Where(
                    container => trailerOwnerList.Contains(container.CONTAINER_TYPE)
                                 && container.CONTAINER_LOAD_STATUS_SC == "10" //正常
                                 && container.CONTAINER_USE_STATUS_SC == "10" //在位空载
            ).ToList();
            if (containerList != null && containerList.Count > 0)
            {
                AddLog($"查询到资产容器数据{containerList.Count}条");
                AddLog("查询到资产容器[" + string.Join(",", containerList.Select(r => r.CONTAINER_ID)) + "]");
            }
            else
            {
                throw new BusinessException("没有获取到资产容器");
            }

            return containerList;
        }

        /// <summary>
        /// Each order's outbound containers that carry an LPN (the pallets to merge onto the cart), found through the
        /// container lines of the order.
        /// </summary>
        private List<ShippingContainerInfo> GetShippingContainers(List<string> shippingOrderIds)
        {
            // Distinct order-container pairs; one container may appear under several orders.
            var links = dbContext.shipping_container_detail.AsNoTracking()
                .Where(detail => shippingOrderIds.Contains(detail.SHIPPING_ORDER_ID))
                .Select(detail => new { detail.SHIPPING_CONTAINER_ID, detail.SHIPPING_ORDER_ID })
                .Distinct().ToList();
            var containerIds = links.Select(x => x.SHIPPING_CONTAINER_ID).Distinct().ToList();
            // Containers with a blank LPN_NO are dropped here and so never produce a merge task.
            var containers = dbContext.shipping_container.AsNoTracking()
                .Where(container => containerIds.Contains(container.SHIPPING_CONTAINER_ID) && !string.IsNullOrWhiteSpace(container.LPN_NO))
                .ToList();
            // Returns one entry per requested order id, in the same order, with an empty list when
            // none of its containers carry an LPN. A container linked to two orders is listed
            // under both.
            return shippingOrderIds.Select(id => new ShippingContainerInfo
            {
                ShippingOrderId = id,
                ShippingContainers = containers.Where(c => links.Any(l => l.SHIPPING_ORDER_ID == id && l.SHIPPING_CONTAINER_ID == c.SHIPPING_CONTAINER_ID)).ToList()
            }).ToList();
        }

        /// <summary>
        /// 匹配到的出库订单及运输
        /// </summary>
        private class MatchedShippingOderInfo
        {
            /// <summary>
            /// 出库单号
            /// </summary>
            public string ShippingOrderId { get; set; }

            /// <summary>
            /// 出库单
            /// </summary>
            public v_shipping_list ShippingOrder { get; set; }

            /// <summary>
            /// 出库单运输
            /// </summary>
            public shipping_transport ShippingTransport { get; set; }
        }

        private class ShippingContainerInfo
        {
            /// <summary>
            /// 出库单ID
            /// </summary>
            public string ShippingOrderId { get; set; }

            /// <summary>
            /// The order's linked outbound containers whose LPN_NO is not blank.
            /// </summary>
            public List<shipping_container> ShippingContainers { get; set; }
        }
    }
}
