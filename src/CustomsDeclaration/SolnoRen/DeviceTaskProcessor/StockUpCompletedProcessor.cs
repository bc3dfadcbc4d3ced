/*
 * Finishes a stock-up pick for a device task. Exceute takes the picked rows from an
 * OutboundStockupPickedProcessor, loads the device task and the shipping orders those rows belong
 * to, and creates a shipping container for each order that has picked rows. Then, depending on
 * request.TASK_TYPE, it works out what stock remains on the LPN and either sends a device task
 * that returns the LPN to a location, creates an inventory move order, or does nothing. The
 * outcome, chiefly IS_EMPTY_CASE, is kept in a response that GetResponse hands back afterwards.
 * The fields are shared state filled step by step, so the helpers rely on Exceute having set
 * shippingOrderIds and shippingOrders first.
 */
#region using
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Dapper;
using Quantum.Applications;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.IOCContainer;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Data;
using Quantum.Framework;
using Quantum.Framework.Core;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.WorkFlow;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.CartonType.Request;
using SCM.WMS7.DTO.CustomsDeclaration.Request;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.StockCheck;
using SCM.WMS7.DTO.StockCheck.Request;
using SCM.WMS7.Model.Models;
#endregion

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskProcessor
{
    public partial class StockUpCompletedProcessor : IAdditionProcessor<ITaskDataProcessor>
    {
        private IWmsWorkContext unityContainer;
        private IShippingContainerServiceNew shippingContainerService;
        private CrudRepositoryBase baseRepository;

        /// <summary>
        /// 小件任务参数
        /// </summary>
        private DeviceTaskStockUpRequestDTO request;

        /// <summary>
        /// 返回参数
        /// </summary>
        private DeviceTaskStockUpResponseDTO response;

        /// <summary>
        /// 任务附加属性
        /// </summary>
        private DeviceTaskInformation deviceTaskOtherInfo;

        /// <summary>
        /// 当前任务信息
        /// </summary>
        private DeviceInterActiveTaskQueryDTO deviceInterActiveTask;

        /// <summary>
        /// 出库单ID列表
        /// </summary>
        private List<string> shippingOrderIds;

        /// <summary>
        /// 出库单列表
        /// </summary>
        private List<v_shipping_list> shippingOrders;

        /// <summary>
        /// Checks run in order and throw on the first missing input; containers are created only
        /// once pick data, the device task and the shipping orders are all present.
        /// </summary>
        public void Exceute(ITaskDataProcessor processor)
        {
            LogEx.LogInfo("备货拣货完成");

            // 获取备货拣货任务数据
            var task = processor as OutboundStockupPickedProcessor;

            if (task == null)
            {
                throw new Exception("无法获取到备货拣货数据".R());
            }

            // 获取拣货数据
            var pickList = task.GetPickedData();

            if (pickList == null || pickList.Count <= 0)
            {
                throw new Exception("无法获取到备货拣货完成的数据".R());
            }

            deviceInterActiveTask = GetDeviceInterActiveTask();

            if (deviceInterActiveTask == null)
            {
                throw new Exception("无法获取到任务数据".R());
            }

            // Distinct keeps one ID per order, e.g. pick rows for orders A, A, B give [A, B].
            shippingOrderIds = pickList.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();

            if (shippingOrders?.Count <= 0)
            {
                throw new Exception($"当前拣货数据中没有出库单信息".R());
            }

            this.shippingOrders = GetShippingOrders();

            if (shippingOrders == null)
            {
                throw new Exception("无法获取到出库单数据".R());
            }

            // Until this line runs, GetResponse returns null; IS_EMPTY_CASE is filled in later by
            // the CBJ001 and CBJ002 branches.
            response = new DeviceTaskStockUpResponseDTO
            {
                DEVICE_INTERACTIVE_TASK_ID = this.request.DEVICE_INTERACTIVE_TASK_ID,
                LPN_NO = this.request.LPN_NO
            };

            // 创建出库容器
            CreateShippingContainer(pickList);

            #region 拣货完成 箱子是否为空
            // For CBJ001 the remaining stock is examined only when the stock-up rows for this LPN
            // in the orders' waves are fully picked; otherwise IS_EMPTY_CASE keeps its initial
            // value and nothing is moved.
            if (request.TASK_TYPE == "CBJ001")
            {
                // 查询此LPN是否还有剩余库存
                if (LpnPickCompleted())
                {
                    // 查询LPN的库存信息
                    var inventory = SearchInventoryByLpn();

                    // 检查库存信息
                    CkeckLpnInv(inventory);

                    // 计算库存剩余库存
                    inventory = CalculateInventoryAvailableQty(inventory, pickList);

                    // 检查剩余库存中是否有可用库存
                    var sum = inventory.Sum(i => i.AVAILABLE_QTY.Value);

                    // Example: remaining quantities 0 and 0 give a sum of 0 and IS_EMPTY_CASE 1;
                    // quantities 2 and 0 give 0, which leads to the order check below.
                    response.IS_EMPTY_CASE = sum == 0 ? 1 : 0;

                    if (response.IS_EMPTY_CASE == 0)
                    {

                        // 获取剩余库存的SKU和业务实体
                        var skuIds = inventory.Select(i => i.SKU_ID).Distinct().ToList();
                        // The SKU list and the owner list are matched independently in
                        // IsExistsShippingOrder, so any order line with one of these SKUs and one
                        // of these owners counts, even if that pair never occurs together in the
                        // inventory.
                        var ownerIds = inventory.Select(i => i.OWNER_ID).Distinct().ToList();

                        // 查询还有没有出库单还处于未完成状态，且SKU和业务实体与当前库存信息匹配
                        // 此处之所以只查询“出货日期为当天且出库单状态为“开放”的出库单，是因为如果剩余库存能在备货区复合备份使用，那么这个出单都应该是开放状态
                        // 不在此阶段，就不会和当前库存匹配，就算匹配，出货日期也会是昨天，因为当前时间程度还没到第二天，所以不用做时间区域限制
                        var isExistsShippingOrder = IsExistsShippingOrder(skuIds, ownerIds);

                        if (!isExistsShippingOrder)
                        {
                            // 如果不存在，则视为当前库存不能被使用，发起一个“把LPN移动到固定库位”的任务
                            CreateDeviceTask();
                        }
                        else
                        {
                            // 如果存在，则视为当前库存可被进一步使用，创建一个移库单，把此LPN移动到备货库位，并锁定
                            CreateInvMoveOrder(inventory);
                        }
                    }
                }
            }
            #endregion
            else if (request.TASK_TYPE == "CBJ002")
            {
                // 查询LPN的库存信息
                var inventory = SearchInventoryByLpn();

                // 检查库存信息
                CkeckLpnInv(inventory);

                // 计算库存剩余库存
                inventory = CalculateInventoryAvailableQty(inventory, pickList);

                // 检查剩余库存中是否有可用库存
                var sum = inventory.Sum(i => i.AVAILABLE_QTY.Value);

                // The device task is sent whenever stock remains. Example: a remainder of 5 sends
                // it and sets IS_EMPTY_CASE 0, while a remainder of 0 or a negative one sends
                // nothing and sets 1.
                var isEmptyCase = sum > 0;

                if (isEmptyCase)
                {
                    // 如果不存在，则视为当前库存不能被使用，发起一个“把LPN移动到固定库位”的任务
                    CreateDeviceTask();
                }

                response.IS_EMPTY_CASE = isEmptyCase ? 0 : 1;
            }
        }

        private void CkeckLpnInv(List<vinventory> inventory)
        {
            // Null and empty lists are treated alike; the message names request.LPN_NO.
            if (inventory == null || inventory.Count <= 0)
            {
                throw new Exception($"没有查到LPN[{this.request.LPN_NO}]的库存信息");
            }
        }

        #region private
        /// <summary>
        /// 获取出库单列表
        /// </summary>
        /// <returns></returns>
        private List<v_shipping_list> GetShippingOrders()
        {
            LogEx.LogInfo($"获取出库单[{string.Join(",", this.shippingOrderIds)}]数据");

            // Loads the shipping order view rows whose SHIPPING_ORDER_ID is in the distinct ID
            // list built by Exceute.
            return this.baseRepository.GetByQuery<v_shipping_list>(s => this.shippingOrderIds.Contains(s.SHIPPING_ORDER_ID), true, true);
        }
        #endregion

        /// <summary>
        /// Returns the response built by the last Exceute call on this instance, including any
        /// IS_EMPTY_CASE it set.
        /// </summary>
        public DeviceTaskStockUpResponseDTO GetResponse()
        {
            return this.response;
        }

        /// <summary>
        /// 创建出库容器
        /// </summary>
        /// <param name="pickDetails"></param>
        private void CreateShippingContainer(List<shipping_pick_detail> pickDetails)
        {
            LogEx.LogInfo("创建出库容器");

            // 料箱的拣货完成数据不存在时，不做出库容器相关操作
            if (pickDetails != null && pickDetails.Count > 0)
            {
                // Works order by order: only that order's pick rows are attached, and orders
                // without pick rows are skipped by the early return.
                shippingOrders.ForEach(order =>
                {
                    LogEx.LogInfo($"为出库单[{order.SHIPPING_ORDER_ID}]创建出库容器");

                    var details = pickDetails.Where(p => p.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();

                    if (details == null || details.Count <= 0)
                    {
                        LogEx.LogInfo($"为出库单[{order.SHIPPING_ORDER_ID}]创建出库容器");
                        return;
                    }

                    // Init runs before every Create, once per order, and AddDetails follows
                    // Create, so each order's rows are added after its container is created.
                    shippingContainerService.Init(string.Empty);

                    // The container's LPN and converge location come from the request and its
                    // customer fields from the order; Create returns the new container's ID, which
                    // is only logged.
                    var newContainerId = shippingContainerService.Create(new ShippingContainerEditDTO
                    {
                        LPN_NO = this.request.CONTAINER_LPN_NO,
                        LOC_CONVERGE = this.request.LOC_CONVERGE,
                        SCONTAINER_UDF18 = deviceTaskOtherInfo?.ContainerUDF18,
                        CUSTOMER_ID = order.CUSTOMER_ID,
                        CUSTOMER_NAME = order.CUSTOMER_NAME,
                        CONTAINER_CREATION_MODE = "30"
                    });

                    shippingContainerService.AddDetails(details);

                    LogEx.LogInfo($"新出库容器Id[{newContainerId}]");
                });
            }
        }

        /// <summary>
        /// 计算库存是否在备货拣货明显中有拣货 
        /// </summary>
        /// <param name="inventory"></param>
        /// <param name="pickedDatas"></param>
        /// <returns></returns>
        private List<vinventory> CalculateInventoryAvailableQty(List<vinventory> inventory, List<shipping_pick_detail> pickedDatas)
        {
            // Changes the given rows in place and returns the same list. Each row's AVAILABLE_QTY
            // drops by every pick row with the same LOC, LPN_ID, CASE_ID, LOT and KEY_LOT, e.g. 10
            // with picks of 3 and 4 leaves 3.
            inventory.ForEach(i => 
            {
                var pickDetails = pickedDatas.Where(p => p.LOC == i.LOC && p.LPN_ID == i.LPN_ID && p.CASE_ID == i.CASE_ID && p.LOT == i.LOT && p.KEY_LOT == i.KEY_LOT).ToList();

                pickDetails.ForEach(p => i.AVAILABLE_QTY -= p.PICKED_QTY);
            });

            return inventory;
        }

        /// <summary>
        /// 如果不存在出库单，则视为当前库存不能被使用，发起一个“把LPN移动到固定库位”的任务
        /// </summary>
        private void CreateDeviceTask()
        {
            // Resolves the device task processor registered under the WMS module name and uses the
            // ReturnLoc operation key both to register and to send.
            var deviceTaskProcessor = unityContainer.Resolve<DeviceInteractiveTaskBase>(Module.WMS.ToString());
            var operate = LpnDeviceInteractiveTask.Operate.ReturnLoc.ToString();
            deviceTaskProcessor.RegisterTaskInfo(operate,
                new DeviceInteractiveTaskOptions
                {
                    DetailUdf = new UDFSettingDTO
                    {
                        UDF1 = "CMV003",
                        UDF2 = "4",
                        UDF3 = "E"
                    },
                    IsMatchTaskId = true,
                    IsShowError = true
                });
            // Equipment is bound from FromLoc before sending; the single detail moves
            // request.LPN_NO from FromLoc to ToLoc of deviceTaskOtherInfo.
            deviceTaskProcessor.BindingEquipment(deviceTaskOtherInfo.FromLoc);

            deviceTaskProcessor.SendTask<DeviceLpnTaskDTO, List<DeviceLpnTaskDetailDTO>>(operate, new DeviceLpnTaskDTO(),
                new List<DeviceLpnTaskDetailDTO> {
                    new DeviceLpnTaskDetailDTO {
                        LOC = deviceTaskOtherInfo.FromLoc,
                        TO_LOC = deviceTaskOtherInfo.ToLoc,
                        LPN_ID = request.LPN_NO
                    }
                });
        }

        /// <summary>
        /// 查询还有没有出库单还处于未完成状态，且SKU和业务实体与LPN库存信息匹配
        /// </summary>
        /// <returns></returns>
        private bool IsExistsShippingOrder(List<string> skuIds, List<string> ownerIds)
        {
            // Only lines of other orders are used: IDs in shippingOrderIds are excluded, so the
            // orders just picked never count as a later use of the stock.
            var shippingOrderIds = baseRepository.GetQueryableByQuery<shipping_order_detail>(d => skuIds.Contains(d.SKU_ID) && ownerIds.Contains(d.OWNER_ID) && !this.shippingOrderIds.Contains(d.SHIPPING_ORDER_ID))
                                                 .Select(d => d.SHIPPING_ORDER_ID)
                                                 .ToList();

            // Only orders created today by the server's local clock and still Open count; an order
            // created yesterday, or one no longer Open, does not.
            return baseRepository.GetQueryableByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID) &&
                                                                         o.CREATED_DATE.Value.Date == DateTime.Now.Date &&
                                                                         o.ORDER_STATUS_SC == (int)ShippingOrderStatus.Open)
                                                 .Any();
        }

        private bool LpnPickCompleted()
        {
            // Waves are found through the current shipping orders; then the stock-up rows of those
            // waves for this LPN are compared.
            var waveIdList = baseRepository.GetQueryableByQuery<wave_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID), false)
                                           .Select(x => x.WAVE_ID)
                                           .Distinct()
                                           .ToList();

            // .Result blocks until the async query finishes.
            var shippingStockup = baseRepository.GetByQueryAsync<shipping_stockup_detail>(x => waveIdList.Contains(x.WAVE_ID) && x.LPN_ID == request.LPN_NO).Result;
            // Compares the total stock-up quantity with the total picked quantity, e.g. 10 stocked
            // and 10 picked gives true, while 10 and 6 gives false; with no rows both sums are 0,
            // so it returns true.
            return shippingStockup.Sum(x => x.STOCKUP_QTY) == shippingStockup.Sum(x => x.PICKED_QTY);
        }

        private class LocInfo
        {
            public string Loc { get; set; }

            public bool IsAvailable { get; set; }

            public location Location { get; set; }
        }
    }

}
