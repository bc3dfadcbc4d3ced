/*
 * Handles a completed MergePallet task in the CustomsPort module by merging every source shipping
 * container named by the task's LPNs into one target shipping container, then creating device
 * tasks that move the target on. Handle collects the distinct shipping orders of the sources. It
 * finds the target through those orders' TRAILER_NUMBER values and merges each source into it. It
 * then creates one task per order. Converge-location records are loaded once and shared by all
 * orders, so a location reserved for one order is not offered to the next.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskEvent
{
    using Newtonsoft.Json;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.DeviceInteractiveTask;
    using SCM.WMS7.Service.Outbound;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class LpnMergeLpnCompletedEventEventMatcher : EventMatcher
    {
        /// <summary>
        /// Matches only when TheTaskIsCompleted holds and the task's type and module strings equal
        /// the enum names MergePallet and CustomsPort; BuildEvent then wraps the same args in this
        /// event.
        /// </summary>
        public override Func<EventArgs, bool> IsMatched => args =>
            TheTaskIsCompleted(args) &&
            args.Task.TASK_TYPE == DeviceTaskType.MergePallet.ToString() &&
            args.Task.MODULE == Module.CustomsPort.ToString();

        public override Func<EventArgs, BaseEvent> BuildEvent => args => new LpnMergeLpnCompletedEvent(args);
    }

    public partial class LpnMergeLpnCompletedEvent : BaseEvent
    {
        private BaseInfoService baseInfoService;

        public LpnMergeLpnCompletedEvent(EventArgs args) : base(args)
        {
            baseInfoService = unityContainer.Resolve<BaseInfoService>();
        }

        protected override void Handle()
        {
            // The source LPNs come from every task detail; GetSourceShippingContainerInfos maps
            // them to source containers along with their orders.
            var sourceContainerLPNIds = task.Details.Select(d => d.LPN_ID).ToList();

            var sourceContainerInfoList = GetSourceShippingContainerInfos(sourceContainerLPNIds);

            var sourceShippingOrders = new List<v_shipping_list>();

            // Orders are de-duplicated by SHIPPING_ORDER_ID because two sources can carry the same
            // order: sources A with orders {1,2} and B with {2,3} give [1,2,3], so CreateWCSTask
            // runs once per order.
            foreach (var sourceContainerInfo in sourceContainerInfoList)
            {
                foreach (var order in sourceContainerInfo.ShippingOrders)
                {
                    if (!sourceShippingOrders.Any(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID))
                    {
                        sourceShippingOrders.Add(order);
                    }
                }
            }

            // The distinct trailer numbers are the candidate LPN_NO values of the target
            // container.
            var trailerNumberList = sourceShippingOrders.Select(x => x.TRAILER_NUMBER).Distinct().ToList();

            var targetShippingContainerInfo = GetTargetShippingContainerInfo(trailerNumberList);

            // This list is passed to every CreateWCSTask call, so a location closed for one order
            // is skipped by later orders.
            var locationConvergeInfos = GetLocationConvergeInfos();

            // All merges run before any device task is created, so an exception in MoveContainer
            // ends Handle before any task is issued.
            foreach (var sourceContainerInfo in sourceContainerInfoList)
            {
                MoveContainer(sourceContainerInfo, targetShippingContainerInfo);
            }


            AddLog("创建WCS任务");
            sourceShippingOrders.ForEach(shippingOrder =>
            {
                CreateWCSTask(shippingOrder, locationConvergeInfos, targetShippingContainerInfo);
            });
        }

        /// <summary>
        /// Takes the first shipping container whose SCONTAINER_UDF18 is "料车", whose status is Open,
        /// PartialPicked or Picked, and whose LPN_NO is in the trailer list. No ordering is
        /// applied, so if several match, any one of them may be chosen. Its details are loaded here
        /// so MergeDetails can work against them.
        /// </summary>
        private TargetShippingContainerInfo GetTargetShippingContainerInfo(List<string> trailerNumberList)
        {
            AddLog($"查询目标出库容器[UDF18=料车,状态=开放、部分拣货、拣货,LPN_NO={string.Join(',', trailerNumberList)}]");

            var containerStatusList = new List<int?>() { (int)CommonStatus.Open, (int)CommonStatus.PartialPicked, (int)CommonStatus.Picked };

            var containerInfo = dbContext.shipping_container.Where(container => container.SCONTAINER_UDF18 == "料车" && containerStatusList.Contains(container.STATUS) && trailerNumberList.Contains(container.LPN_NO)).FirstOrDefault();

            // No candidate, for example because the trailer list is empty, stops the whole event.
            if (containerInfo == null)
            {
                throw new BusinessException("没有查询到可用的目标出库容器");
            }

            var details = dbContext.shipping_container_detail.Where(detail => detail.SHIPPING_CONTAINER_ID == containerInfo.SHIPPING_CONTAINER_ID).ToList();

            var shippingContainerInfo = new TargetShippingContainerInfo
            {
                ShippingContainerId = containerInfo.SHIPPING_CONTAINER_ID,
                LPN = containerInfo.LPN_NO,
                UDF18 = containerInfo.SCONTAINER_UDF18,
                ShippingContainer = containerInfo,
                ShippingContainerDetails = details,
            };

            AddLog($"查询到目标出库容器数据");
            AddJsonLog(shippingContainerInfo);

            return shippingContainerInfo;
        }

        /// <summary>
        /// Moves all details of one source into the target and closes the source. It uses two
        /// ShippingContainerService instances, one per container, each with auto-commit disabled.
        /// </summary>
        private void MoveContainer(SourceShippingContainerInfo source, TargetShippingContainerInfo target)
        {
            AddLog($"将来源出库容器[{source.ShippingContainerId}]合托到目标出库容器[{target.ShippingContainerId}]");

            // Merging a container into itself is rejected before anything changes.
            if (source.ShippingContainerId == target.ShippingContainerId)
            {
                throw new BusinessException(C.R("WebApiService_000231"));//"合托失败，目标出货容器和来源出货容器相同");
            }

            var shippingFromContainer = source.ShippingContainer;

            var shippingToContainer = target.ShippingContainer;

            // All orders in the source must share one CONTAINER_BINDING_TYPE: types [X, X]
            // collapse to [X] and pass, while [X, Y] throws with both values listed.
            var toOrderBindingType = source.ShippingOrders
                .Select(order => order.CONTAINER_BINDING_TYPE).Distinct().ToList();

            if(toOrderBindingType.Count > 1)
            {
                throw new BusinessException(C.R("WebApiService_000233") + ":" + string.Join(",", toOrderBindingType));//"同一容器中多个订单的绑定类型不能不同"
            }

            var toBindingtType = toOrderBindingType.FirstOrDefault();

            // A target with no binding type takes the source's type; otherwise the two must be
            // equal. A source with no orders yields null here, which fails against any target that
            // already has a type.
            if (string.IsNullOrWhiteSpace(shippingToContainer.CONTAINER_BINDING_TYPE))
            {
                shippingToContainer.CONTAINER_BINDING_TYPE = toBindingtType;
            }
            else
            {
                if (shippingToContainer.CONTAINER_BINDING_TYPE != toBindingtType)
                {
                    throw new BusinessException(C.R(  C.R("WebApiService_000234") + toBindingtType + "，"+ C.R("WebApiService_000235") + shippingToContainer.CONTAINER_BINDING_TYPE + C.R("WebApiService_000236")));//"合托失败，被合托容器的绑定类型为" + toBindingtType + "，操作容器的绑定类型为" + shippingToContainer.CONTAINER_BINDING_TYPE + "，绑定类型不一致无法合托"
                }
            }

            var fromContainerSvc = new ShippingContainerService(unityContainer);

            fromContainerSvc.DisabledAutoCommit();

            fromContainerSvc.SetData(shippingFromContainer);

            fromContainerSvc.SetIsMove(isMove: true);

            var toContainerSvc = new ShippingContainerService(unityContainer);

            toContainerSvc.DisabledAutoCommit();

            toContainerSvc.SetData(shippingToContainer);
            // DeleteAllDetails returns the source's removed details as edit DTOs. Each DTO is
            // stamped with the source container's id and type before it is passed to MergeDetails
            // with the target's loaded details.
            List<SCM.WMS7.DTO.Edit.ShippingContainerDetailEditDTO> editDTOs = fromContainerSvc.DeleteAllDetails();
            editDTOs.ForEach(x => {
                x.SHIPPING_FROM_CONTAINER_ID = shippingFromContainer.SHIPPING_CONTAINER_ID;
                x.SHIPPING_FROM_CONTAINER_TYPE = shippingFromContainer.SHIPPING_CONTAINER_TYPE;
            });

            toContainerSvc.MergeDetails(editDTOs, target.ShippingContainerDetails);

            shippingFromContainer.SCONTAINER_UDF1 = C.R("WebApiService_000232");//料车托已合托
            // UDF2 is rebuilt by CommonMethod.ConcatStr from its current value and the target id,
            // with ',' as separator; UDF17 records the target LPN.
            shippingFromContainer.SCONTAINER_UDF2 =
                CommonMethod.ConcatStr(shippingFromContainer.SCONTAINER_UDF2, ',', 500, true, shippingToContainer.SHIPPING_CONTAINER_ID);
            shippingFromContainer.SCONTAINER_UDF17 = target.LPN;

            // The source is closed only after its details have been handed over. InsertOperation
            // then records the source and target ids.
            fromContainerSvc.Status = CommonStatus.Closed;

            fromContainerSvc.UpdateOrderStatus(CommonStatus.Closed, true);

            InsertOperation(source.ShippingContainerId, target.ShippingContainerId);
        }

        /// <summary>
        /// Picks the first Available converge location by the order's flags. SO_UDF12 "1" needs
        /// location UDF1 "2". SO_UDF12 "0" together with SO_UDF1 "0" needs UDF1 "1". Any other
        /// combination, or no free location, throws. The chosen location is closed both on the info
        /// and on its entity, so later calls with the same list skip it.
        /// </summary>
        private LocationConvergeInfo GetAvailableLocationConverge(v_shipping_list order, List<LocationConvergeInfo> locationConvergeInfos)
        {
            LocationConvergeInfo locationConvergeInfo = null;

            if (order == null)
            {
                throw new BusinessException("没有可用的集货位");
            }

            Func<LocationConvergeInfo, bool> statusFunc = x => x.Status == (int)CommonStatus.Available;

            if (order.SO_UDF12 == "1")
            {
                locationConvergeInfo = locationConvergeInfos.FirstOrDefault(x => x.UDF1 == "2" && statusFunc(x));
            }
            else if (order.SO_UDF12 == "0" && order.SO_UDF1 == "0")
            {
                locationConvergeInfo = locationConvergeInfos.FirstOrDefault(x => x.UDF1 == "1" && statusFunc(x));
            }

            if (locationConvergeInfo == null)
            {
                throw new BusinessException("没有可用的集货位");
            }

            locationConvergeInfo.Status = (int)CommonStatus.Closed;
            locationConvergeInfo.LocationConverge.LOC_CONVERGE_STATUS = (int)CommonStatus.Closed;

            CommonMethod.AutoFillModelData(locationConvergeInfo.LocationConverge, unityContainer, autoCreated: false);

            return locationConvergeInfo;
        }

        /// <summary>
        /// Chooses the device task from the order's flags. SO_UDF12 "1", or SO_UDF12 "0" with
        /// SO_UDF1 "0", reserves a converge location and creates a CarMove task to it. SO_UDF12 "0"
        /// with SO_UDF1 "1" creates a CarShipping task whose TO_LOC is taken from SO_UDF2. Every
        /// task moves the target LPN from E-XN-03-02 and carries the order id. Other flag values
        /// only log a failure and do not throw.
        /// </summary>
        private void CreateWCSTask(v_shipping_list shippingOrder, List<LocationConvergeInfo> locationConvergeInfos, TargetShippingContainerInfo targetShippingContainerInfo)
        {
            AddLog($"出库单[{shippingOrder.SHIPPING_ORDER_ID}]UDF12[{shippingOrder.SO_UDF12}]UDF1[{shippingOrder.SO_UDF1}]");

            var created = false;

            if (shippingOrder.SO_UDF12 == "1")
            {
                // 如果是直通车出库，且不需要拆板，则创建料车移动料车线的任务
                var locationConvergeInfo = GetAvailableLocationConverge(shippingOrder, locationConvergeInfos);

                var udf = new DTO.Api.UDFSettingDTO
                {
                    UDF1 = "CMV001",
                    UDF2 = "4",
                    UDF3 = "E"
                };

                var taskDetail = new DeviceLpnTaskDetailDTO
                {
                    LPN_ID = targetShippingContainerInfo.LPN,
                    LOC = "E-XN-03-02", //料车线上的卡板位置
                    TO_LOC = locationConvergeInfo.LocationConvergeId,
                    ORDER_ID = shippingOrder.SHIPPING_ORDER_ID
                };

                // created is set before CreateTask, so if CreateTask throws, the event ends
                // instead of reaching the failure log.
                created = true;

                lpnDeviceTaskService.CreateTask(LpnDeviceInteractiveTask.Operate.CarMove, udf, taskDetail);
            }
            else if (shippingOrder.SO_UDF12 == "0")
            {
                if (shippingOrder.SO_UDF1 == "1")
                {
                    // 如果需要拆板，且来自立库料车，则创建料车移动到投料口外侧的任务
                    var udf = new UDFSettingDTO
                    {
                        UDF1 = "COT002",
                        UDF2 = "4",
                        UDF3 = "E",
                    };

                    var taskDetail = new DeviceLpnTaskDetailDTO
                    {
                        LPN_ID = targetShippingContainerInfo.LPN,
                        LOC = "E-XN-03-02", //料车线上的卡板位置
                        TO_LOC = shippingOrder.SO_UDF2, //从订单的UDF2中获取投料口
                        ORDER_ID = shippingOrder.SHIPPING_ORDER_ID
                    };

                    created = true;

                    lpnDeviceTaskService.CreateTask(LpnDeviceInteractiveTask.Operate.CarShipping, udf, taskDetail);
                }
                else if (shippingOrder.SO_UDF1 == "0")
                {
                    // 如果是大车出库，且不需要拆板，则创建料车移动料车线的任务
                    var locationConvergeInfo = GetAvailableLocationConverge(shippingOrder, locationConvergeInfos);

                    var udf = new UDFSettingDTO
                    {
                        UDF1 = "CMV001",
                        UDF2 = "4",
                        UDF3 = "E"
                    };

                    var taskDetail = new DeviceLpnTaskDetailDTO
                    {
                        LPN_ID = targetShippingContainerInfo.LPN,
                        LOC = "E-XN-03-02", //料车线上的卡板位置
                        TO_LOC = locationConvergeInfo.LocationConvergeId,
                        ORDER_ID = shippingOrder.SHIPPING_ORDER_ID
                    };

                    created = true;

                    lpnDeviceTaskService.CreateTask(LpnDeviceInteractiveTask.Operate.CarMove, udf, taskDetail);
                }
            }

            // Reached without a task only for flag combinations that none of the branches handle;
            // processing continues with the next order.
            if (!created)
            {
                AddLog($"创建WCS任务失败:出库单数据不满足");
            }
        }


        /// <summary>
        /// A source container together with the orders found for it; JsonIgnore keeps the entity
        /// and the order list out of JSON serialisation.
        /// </summary>
        private class SourceShippingContainerInfo
        {
            public string ShippingContainerId { get; set; }

            public string LPN { get; set; }

            public string UDF18 { get; set; }

            public List<string> ShippingOrderIds { get; set; }

            [JsonIgnore]
            public shipping_container ShippingContainer { get; set; }

            [JsonIgnore]
            public List<v_shipping_list> ShippingOrders { get; set; }
        }

        /// <summary>
        /// Target container chosen by GetTargetShippingContainerInfo, with its existing details
        /// kept for MergeDetails.
        /// </summary>
        private class TargetShippingContainerInfo
        {
            public string ShippingContainerId { get; set; }

            public string LPN { get; set; }

            public string UDF18 { get; set; }


            [JsonIgnore]
            public shipping_container ShippingContainer { get; set; }

            [JsonIgnore]
            public List<shipping_container_detail> ShippingContainerDetails { get; set; }
        }

        /// <summary>
        /// Status is the value GetAvailableLocationConverge checks for Available; when a location
        /// is chosen, that method sets both this value and the entity's LOC_CONVERGE_STATUS to
        /// Closed.
        /// </summary>
        private class LocationConvergeInfo
        {
            public string LocationConvergeId { get; set; }
            public string UDF1 { get; set; }
            public int Status { get; set; }

            [JsonIgnore]
            public location_converge LocationConverge { get; set; }
        }
    }
}
