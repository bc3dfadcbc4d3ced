/*
 * Prepares the launch of outbound pick tasks for one shipping order at a shipping port location.
 * Init loads the port location through mivirioCommonProcess, the order and its allocation details
 * that are not yet sent and have a real LPN, then works out the location groups those details use.
 * Check validates the port and the order, narrows the details to one location group, and returns a
 * question for the operator when LPNs are already put down or other LPNs block the way. The
 * private helpers then mark orders and details around the launch and build device task requests
 * for the chosen order and any blocking orders.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvMove;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using Quantum.Framework.BaseApp;
using Quantum.Framework.Core.CommonModels;
using Quantum.Framework.Core.Unity;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;
using DAMODEL;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    public partial class ShippingPickProcess : IAppService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private UnitOfWork<scmwmsContext> unitofWork;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        public UnitOfWork<scmwmsContext> UnitOfWork { get { return unitofWork; } }
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap { get { return unitofWorkWrap; } }
        private string loc;
        private string zoneId;
        private MivirioCommonProcess mivirioCommonProcess;
        private string shippingOrderId;
        /// <summary>
        /// LPN ids that block the allocated LPNs; Init starts it empty and CheckHasOtherLpn tests
        /// it after SetObstacleLpn.
        /// </summary>
        private List<string> obstacleLpnIds;
        private shipping_order shippingOrder;
        private List<shipping_order> obstacleShippingOrders;
        private List<shipping_pick_detail> shippingAllcateDetails;
        /// <summary>
        /// The details actually sent in this launch: only those on locations of currentLocGroup,
        /// filled by FilterAllocateDetail.
        /// </summary>
        private List<shipping_pick_detail> launchAllocateDetails;
        private List<shipping_pick_detail> launchObstacleAllocateDetails;
        private MivirioInvMoveAppService appService;
        private List<string> locGroupList;
        private string currentLocGroup;

        public void Init(string _loc, string lpnId, string _shippingOrderId)
        {
            this.loc = _loc;
            // mivirioCommonProcess must be initialised before its Location is read on the next
            // lines, because the zone id comes from it.
            this.mivirioCommonProcess.Init(lpnId, loc);
            this.shippingOrderId = _shippingOrderId;

            this.zoneId = mivirioCommonProcess.Location?.ZONE_ID;
            this.shippingOrder = repo.GetByID<shipping_order>(shippingOrderId);

            // PICK_UDF3 == Y marks details already sent (AfterLaunchExecute sets it), so this
            // query only returns details still to send; rows with an empty LPN or "N/A" are left
            // out.
            this.shippingAllcateDetails = repo.GetByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId
            && x.PICK_UDF3 != Constant.Y
            && !string.IsNullOrEmpty(x.LPN_ID) && x.LPN_ID != "N/A", true, false);

            // Check appends to this list, so Init has to run again before a second Check, or the
            // same details are added twice.
            this.launchAllocateDetails = new List<shipping_pick_detail>();
            this.obstacleLpnIds = new List<string>();

            this.SetLocGroupId();
        }

        private void SetLocGroupId()
        {
            this.locGroupList = new List<string>();
            var locs = shippingAllcateDetails.Select(x => x.LOC).Distinct().ToList();
            // Collects the LOC_GROUP of each location in the port's zone that holds an allocation.
            // The list is not made distinct; for example, details on A1, A2 and B1, with A1 and A2
            // in group G1 and B1 in G2, give [G1, G1, G2] in the order of AllLocations.
            this.locGroupList = this.mivirioCommonProcess.AllLocations.Where(x => x.ZONE_ID == zoneId && locs.Contains(x.LOC))
                .Select(c => c.LOC_GROUP).ToList();
        }

        /// <summary>
        /// Order matters: the first three checks throw BusinessException, and FilterAllocateDetail
        /// has to fill launchAllocateDetails before the LPN checks read it. An already-put-down
        /// message wins over the obstacle message, and an empty string means nothing needs
        /// confirming.
        /// </summary>
        public string Check()
        {
            this.CheckPutdownLoc();
            this.CheckOrder();
            this.CheckAllocateDetail();
            this.FilterAllocateDetail();
            var hasLpnPutdownMsg = this.CheckLpnHasPutdown();
            if (!string.IsNullOrEmpty(hasLpnPutdownMsg))
            {
                return hasLpnPutdownMsg;
            }
            var obstacleMsg = this.CheckHasOtherLpn();
            return obstacleMsg;
        }

        /// <summary>
        /// Expects SetObstacleShippingOrder to have run, since it creates obstacleShippingOrders
        /// and launchObstacleAllocateDetails. The chosen order and each blocking order get the port
        /// location, and their sent details are flagged for device task creation.
        /// </summary>
        private void BeforeLaunchExecute()
        {
            this.shippingOrder.SHIPPING_PORT_LOC = this.loc;
            this.launchAllocateDetails.ForEach(x => x.IS_CREATE_DEVICE_TASK = Constant.Y);
            this.obstacleShippingOrders.ForEach(x => x.SHIPPING_PORT_LOC = this.loc);
            this.launchObstacleAllocateDetails.ForEach(x => x.IS_CREATE_DEVICE_TASK = Constant.Y);
        }

        private void AfterLaunchExecute()
        {
            // Setting PICK_UDF3 is what keeps these details out of the next Init query, so the
            // next launch picks up only what remains.
            this.launchAllocateDetails.ForEach(x => x.PICK_UDF3 = Constant.Y);
            this.launchObstacleAllocateDetails.ForEach(x => x.PICK_UDF3 = Constant.Y);

            this.shippingOrder.SHIPPING_PORT_LOC = string.Empty;
            this.obstacleShippingOrders.ForEach(x => x.SHIPPING_PORT_LOC = string.Empty);
        }

        //设置障碍订单
        private void SetObstacleShippingOrder()
        {
            // The lists are created before the early returns, so callers get empty lists rather
            // than null when there is nothing blocking.
            this.launchObstacleAllocateDetails = new List<shipping_pick_detail>();
            this.obstacleShippingOrders = new List<shipping_order>();

            if (StringHelper.IsEmpty(this.obstacleLpnIds))
            {
                return;
            }
            //获取障碍LPN关联所有的障碍分配明细
            var allObstacleDetails = this.repo.GetByQuery<shipping_pick_detail>(x => obstacleLpnIds.Contains(x.LPN_ID)
            && x.ORDER_STATUS_SC == SCM.WMS7.DTO.Enum.OrderStatus.New && x.PICK_UDF3 != Constant.Y, true, false);
            var obstacleLpnOrderIds = allObstacleDetails.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            if (StringHelper.IsEmpty(obstacleLpnOrderIds))
            {
                return;
            }

            //获取所有障碍订单
            var orders = this.repo.GetByIDs<shipping_order>(x => x.SHIPPING_ORDER_ID, obstacleLpnOrderIds, false);
            this.obstacleShippingOrders.AddRange(orders);
            // Adds the details again grouped by order id; the result holds the same rows as
            // allObstacleDetails, ordered by order.
            foreach (var orderId in obstacleLpnOrderIds)
            {
                //获取障碍订单的障碍明细明细
                var launchDetails = allObstacleDetails.Where(x => x.SHIPPING_ORDER_ID == orderId).ToList();
                this.launchObstacleAllocateDetails.AddRange(launchDetails);
            }
        }

        /// <summary>
        /// Builds one request for the current order with an LPN_ID IN filter over its distinct
        /// launched LPNs, then one per blocking order. Example: blocking details O2 with L5, L5, L6
        /// and O3 with L7 give three requests, O2 filtered on [L5, L6] and O3 on [L7].
        /// </summary>
        private List<DeviceInteractiveTaskRequestDTO> BuildDeviceTaskRequest()
        {
            var returnList = new List<DeviceInteractiveTaskRequestDTO>();
            var response = new DeviceInteractiveTaskRequestDTO()
            {
                Options = new DeviceInteractiveTaskOptions()
                {
                    OrderId = shippingOrderId,
                    TaskType = "Allocate",
                    Filter = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>(),
                    EquipmentCode = EquipmentCode.Outbound
                }
            };
            var filterLpnIds = this.launchAllocateDetails.Select(x => x.LPN_ID).Distinct().ToList();
            response.Options.Filter.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = "LPN_ID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                Value = filterLpnIds.ToArray()
            });

            returnList.Add(response);

            //构造障碍订单参数
            var obstacleGroups = launchObstacleAllocateDetails.GroupBy(x => x.SHIPPING_ORDER_ID);
            foreach (var g in obstacleGroups)
            {
                var lpnIds = g.Select(c => c.LPN_ID).Distinct().ToArray();
                var obstacleResponse = new DeviceInteractiveTaskRequestDTO()
                {
                    Options = new DeviceInteractiveTaskOptions()
                    {
                        OrderId = g.Key,
                        TaskType = "Allocate",
                        Filter = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>(),
                        EquipmentCode = EquipmentCode.Outbound
                    }
                };
                obstacleResponse.Options.Filter.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "LPN_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                    Value = lpnIds
                });
                returnList.Add(obstacleResponse);
            }

            return returnList;
        }

        //构造倒库趟子设备参数
        private DeviceInteractiveTaskRequestDTO BuildInvMoveDeviceTaskRequest()
        {
            // The move id of the first pick detail is used both as OrderId and as UDF1; with no
            // pick details both are null.
            var moveId = this.appService.AllPickDetails.FirstOrDefault()?.MOVE_ID;
            return new DeviceInteractiveTaskRequestDTO()
            {
                Options = new DeviceInteractiveTaskOptions()
                {
                    OrderId = moveId,
                    TaskType = "Allocate",
                    Filter = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>(),
                    EquipmentCode = EquipmentCode.InvMove,
                    Udf = new UDFSettingDTO()
                    {
                        UDF1 = moveId
                    }
                }
            };
        }
        #region 校验方法

        private void CheckPutdownLoc()
        {
            // A port that is missing or has any status other than OK stops the check.
            if (this.mivirioCommonProcess.Location == null || this.mivirioCommonProcess.Location.STATUS != LocStatus.OK)
            {
                throw new BusinessException("出库口" + this.loc + "不存在或者非正常状态");
            }
        }

        private void CheckOrder()
        {
            // Only partly allocated, allocated or partly picked orders can be launched.
            var validateStatuss = new List<int>();
            validateStatuss.Add(SCM.WMS7.DTO.Enum.OrderStatus.PartAllocated);
            validateStatuss.Add(SCM.WMS7.DTO.Enum.OrderStatus.Allocated);
            validateStatuss.Add(SCM.WMS7.DTO.Enum.OrderStatus.PartPicked);

            if (this.shippingOrder == null)
            {
                throw new BusinessException(string.Format("出库订单{0}不存在", shippingOrderId));
            }
            else if (!validateStatuss.Contains(this.shippingOrder.ORDER_STATUS_SC))
            {
                throw new BusinessException(string.Format("出库订单{0}非部分分配或者分配状态", shippingOrderId));
            }
        }

        private void CheckAllocateDetail()
        {
            if (StringHelper.IsEmpty(this.shippingAllcateDetails))
            {
                throw new BusinessException("分配明细为空");
            }

            if (!this.shippingAllcateDetails.Any(x => x.PICK_UDF3 != Constant.Y))
            {
                throw new BusinessException(string.Format("出库订单{0}分配列表已经下发完成", shippingOrderId));
            }
        }

        private void FilterAllocateDetail()
        {
            // With no location group, the method returns without throwing and
            // launchAllocateDetails stays empty.
            if (StringHelper.IsEmpty(this.locGroupList))
            {
                return;
            }
            // Only the first group is launched; details on other groups stay unsent until a later
            // run.
            this.currentLocGroup = locGroupList.First();
            var locs = this.mivirioCommonProcess.AllLocations.Where(x => x.LOC_GROUP == currentLocGroup)
                .Select((c) => c.LOC).ToList();
            this.launchAllocateDetails.AddRange(this.shippingAllcateDetails.Where(x => locs.Contains(x.LOC)).ToList());
            if (StringHelper.IsEmpty(this.launchAllocateDetails))
            {
                throw new BusinessException("出库订单" + this.shippingOrderId + "储区" + this.zoneId + "下货位不存在分配明细或者分配明细已下发完成");
            }
        }

        private string CheckLpnHasPutdown()
        {
            var lpnIds = this.launchAllocateDetails.Select(x => x.LPN_ID).Distinct().ToList();
            // Takes LPNs whose LPN_UDF3 is set to any value other than "Y".
            var lpnUdf3Y = this.repo.GetQueryableByQuery<lpn>(x => lpnIds.Contains(x.LPN_ID) && !string.IsNullOrEmpty(x.LPN_UDF3) && x.LPN_UDF3 != "Y", false).Select(c => c.LPN_ID).ToList();

            //执行中或者执行完成
            var filterStatus = new List<int> { EnumExtensions.Ordinal(DeviceExcuteStatus.ExceuteCompleted), EnumExtensions.Ordinal(DeviceExcuteStatus.Executing) };
            // Outbound device tasks for this order on these LPNs, excluding tasks that are
            // executing or completed.
            var taskLpnIds = this.repo.GetQueryableByQuery<device_interactive_task>(x => x.ORDER_ID == this.shippingOrderId && !filterStatus.Contains(x.EXECUTE_STATUS)
             && x.DEVICE_TYPE == EquipmentCode.Outbound && lpnIds.Contains(x.LPN_ID), false)
             .Select(c => c.LPN_ID).Distinct().ToList();

            // Joins both sets so an LPN matched by both queries is listed once in the message.
            var dbLpns = lpnUdf3Y.Union(taskLpnIds).Distinct().ToList();

            if (StringHelper.IsEmpty(dbLpns))
            {
                return string.Empty;
            }

            return "托盘" + string.Join(",", dbLpns) + "已下架，其余托盘是否下发";
        }

        private string CheckHasOtherLpn()
        {
            this.SetObstacleLpn();
            if (!StringHelper.IsEmpty(this.obstacleLpnIds))
            {
                var lpnIds = this.launchAllocateDetails.Select(x => x.LPN_ID).Distinct().ToList();
                // The action named in the message is a putdown when IsMiJiZoneId accepts the zone,
                // and an inventory move otherwise.
                var inOutStr = this.mivirioCommonProcess.IsMiJiZoneId(this.zoneId) ? "下架" : "倒库";
                return "当前订单任务存在多个障碍托盘，是否将障碍托盘" + inOutStr
                  + " 障碍托盘:" + string.Join(",", this.obstacleLpnIds) + "分配托盘:" + string.Join(",", lpnIds);
            }
            return string.Empty;
        }
        #endregion
    }
}
