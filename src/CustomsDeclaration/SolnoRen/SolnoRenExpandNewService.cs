/*
 * Holds warehouse operations for outbound orders and device tasks. Some of them check AGV pick
 * rows, containers and outbound orders and throw BusinessException on the first rule that fails.
 * Others update container load status from WCS callbacks, create return tasks for devices, and add
 * inventory and lot values to stock-up task details. Reads go through the CRUD repository, and
 * writes are staged on the unit-of-work wrapper. Each writing operation ends with a single commit,
 * so its changes are saved together. Sending order messages runs in a background job that resolves
 * its own repository and sender from the job context, not from this instance.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    using Autofac;
    using Panda.DynamicWebApi.Attributes;
    using Quantum.FrameWork.EFEx;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.Utility;
    using Quantum.FrameWorkCore.WebApp;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.Framework;
    using Quantum.Framework.Core;
    using Quantum.Framework.Infrastructure;
    using Quantum.Framework.Utility;
    using SCM.WMS7.DTO;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.HandlerDTO.Receiving;
    using SCM.WMS7.DTO.MobileNeucore;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.DTO.SceEC;
    using SCM.WMS7.DTO.SCM.ShippingOrder;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.Common.ApplicationService;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.DeviceInteractiveTask;
    using SCM.WMS7.Service.Common.Query;
    using SCM.WMS7.Service.Common.Receiving;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    /// <summary>
    /// 项目扩展
    /// </summary>
    public partial class SolnoRenExpandNewService : AppServiceBase
    {
        /// <summary>
        /// 登录当前操作的用户
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();

        /// <summary>
        /// Unity
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// Used for reads only; every shown write goes through the unit-of-work wrapper below.
        /// </summary>
        private CrudRepositoryBase _repo;

        /// <summary>
        /// Collects updates and batch updates until Commit; ProhibitCommit keeps the staged work
        /// from being saved part way.
        /// </summary>
        private Common.EFEx.UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        private scmwmsContext _dbContext;

        private CacheShippingOrderRelatedData _shippingRelatedData;

        private CacheOwnerInfo _ownerInfo;

        /// <summary>
        /// The background job reads the orders from the task context's List. The operation decides
        /// the call: stock creation sends plainly, partial cancel passes the task's Action, and
        /// cancel or full cancel both send as CANCEL. Any other operation sends nothing.
        /// </summary>
        private void SendMessage() => new TaskContextWithWh(_unity).RunAsync(t =>
        {
            BackgroundJobsMannger.Add(async (tx) =>
            {
                var shippinglist = (List<v_shipping_list>)t.List;
                var repo = tx.Unity.Resolve<CrudRepositoryBase>();

                // 序列订单
                var dic = new Dictionary<string, bool>();
                // Builds a map from each series-order attribute's GUID to whether its value is
                // A0001; when GUIDs repeat, the last row wins.
                var betrays = repo.GetByQuery<system_attr>(x => x.SYS_ATTR_CODE.Equals(SystemAttributeType.BetrayOrderSurface));
                if (!betrays.IsEmpty())
                {
                    foreach (var item in betrays)
                        dic[item.GUID.ToString()] = item.SYS_ATTR_VALUE.Equals(SysYesNum.A0001);
                    // The order list is read from the task whether or not series-order
                    // attributes exist; flags are applied only when they do.
                    shippinglist = (List<v_shipping_list>)t.List;
                    // Orders are matched on SO_UDF1, with null treated as empty. An order with no
                    // matching attribute keeps its current IsEnabledSeriesOrder.
                    shippinglist.ForEach(x =>
                    {
                        var udf1 = string.IsNullOrEmpty(x.SO_UDF1) ? "" : x.SO_UDF1;
                        if (dic.ContainsKey(udf1))
                            x.IsEnabledSeriesOrder = dic[udf1];
                    });
                }
                var sender = tx.Unity.Resolve<ShippingOrderWcSendRobotMessageNew>();
                if (t.Operate == Operation.STOCK_CREATE)
                    await sender.MessageSendProcess(shippinglist);
                else if (t.Operate == Operation.CANCEL_PART_ORDER)
                    await sender.MessageSendProcess(shippinglist, t.Action);
                else if (t.Operate == Operation.CANCEL || t.Operate == Operation.FULLY_CANCEL)
                    await sender.MessageSendProcess(shippinglist, action: Operation.CANCEL);

            }, "ShippingOrderMessageJobNew");
        });

        /// <summary>
        /// AGV拣货单数据校验
        /// </summary>
        /// <param name="datas">AGV拣货单(AGV_PICK_HEADER)保存的数据合集</param>
        /// <param name="IsCheckPlaceStagingArea">是否校验绑定暂存区</param>
        private void CheckAgvPickDetail(List<AgvPickDTO> datas, bool IsCheckPlaceStagingArea = false)
        {
            // The staging-area rules apply only on request. Every row needs an area, and no two
            // rows may share one. For example, areas A, A, B give 2 distinct values for 3 rows, so
            // it throws.
            if (IsCheckPlaceStagingArea)
            {
                if (datas.Any(x => string.IsNullOrEmpty(x.PlaceStagingArea)))
                    throw new BusinessException("存在未绑定暂存区的订单");
                if (!datas.Select(x => x.PlaceStagingArea).Distinct().Count().Equals(datas.Count))
                    throw new BusinessException("存在重复绑定的暂存区");
            }
            // Always checked: the message lists, comma-joined, every order whose row has no
            // shipping container. An empty list passes.
            var ordersNoMatchShipingContainerId = datas.Where(x => string.IsNullOrEmpty(x.ShippingContainerId)).ToList();
            if (ordersNoMatchShipingContainerId.Any())
                throw new BusinessException($"订单{string.Join(",", ordersNoMatchShipingContainerId.Select(x => x.ShipingOrderId))}未匹配到发货容器");
        }

        /// <summary>
        /// 容器有效性
        /// </summary>
        private void CheckContainerExit(container Container, string lpn)
        {
            // The checks run in order (exists, then location, then UDF1), so the message names
            // only the first missing item.
            if (Container == null)
                throw new BusinessException($"来源托盘号{lpn}未匹配到容器");
            if (string.IsNullOrEmpty(Container.CONTAINER_LOCATION))
                throw new BusinessException($"托盘号{lpn}匹配到的容器位置不能为空");
            if (string.IsNullOrEmpty(Container.CONTAINER_UDF1))
                throw new BusinessException($"托盘号{lpn}匹配到的容器UDF1不能为空");
        }

        /// <summary>
        /// WCS-托盘到达回调
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        public void LpnAgvWcsAfterGenerationEvent(string type, string lpn)
        {
            var Container = _repo.GetByID<container>(lpn);
            if (Container == null)
                throw new BusinessException($"托盘号{lpn}未匹配到容器");
            // The type is compared with the enum member names IN and OUT. Any other type leaves
            // the status as it is, but the container is still updated and committed.
            if (type == CallInOut.IN.ToString())
                Container.CONTAINER_LOAD_STATUS_SC = "1020";
            else if (type == CallInOut.OUT.ToString())
                Container.CONTAINER_LOAD_STATUS_SC = "30";
            _unitOfWorkWrap.Update(Container);
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 中筒码盘区货架映射任务 退回WH确认
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        public void BackToWhConfirm(string Loc, string SkuId, string InvCountId, decimal LineId)
        {
            //查找相关设备任务
            var deviceInteractiveTasks = _repo.GetQueryableByQuery<device_interactive_task>(x => x.ORDER_ID == InvCountId && x.EXECUTE_STATUS == 30 && x.MODULE == Module.Stock.ToString(), true).ToList();
            // Only stock-module tasks for this count order with execute status 30 are candidates;
            // finding none is an error.
            if (deviceInteractiveTasks.Count == 0)
                throw new BusinessException("未查找到符合条件的设备任务".R());
            //查找设备任务明细
            var TaskIds = deviceInteractiveTasks.Select(x => x.DEVICE_INTERACTIVE_TASK_ID).ToList();
            // Takes the first detail, across all candidate tasks, whose location and SKU match. It
            // is read without tracking, so the copy sent below is not a tracked entity.
            var TaskDetail = _repo.GetQueryableByQuery<device_interactive_task_detail>(x => TaskIds.Contains(x.DEVICE_INTERACTIVE_TASK_ID) && x.LOC == Loc && x.SKU_ID == SkuId, false).AsNoTracking().FirstOrDefault();
            if (TaskDetail == null)
                throw new BusinessException("未查找到符合条件的设备任务明细".R());
            LogEx.LogInfo("设备任务".R() + TaskDetail.DEVICE_INTERACTIVE_TASK_ID + "明细GUID".R() + TaskDetail.GUID);
            //查找设备任务
            var TaskDevice = deviceInteractiveTasks.FirstOrDefault(x => x.DEVICE_INTERACTIVE_TASK_ID == TaskDetail.DEVICE_INTERACTIVE_TASK_ID);
            //创建设备退回任务
            var DeviceInteractiveTask = Unity.Resolve<DeviceInteractiveTaskBase>(nameof(Module.Stock));
            // Stops intermediate commits so that creating the return task is saved only by the
            // final Commit.
            UnitOfWorkWrap.ProhibitCommit();
            var DeviceInteractiveTaskRequest = new DeviceInteractiveTaskRequestDTO() { Operation = LpnDeviceInteractiveTask.Operate.BackLoc.ToString() };
            DeviceInteractiveTask.BindingEquipment(Loc);
            DeviceInteractiveTask.RegisterTaskInfo(DeviceInteractiveTaskRequest.Operation, DeviceInteractiveTaskRequest.Options);
            // The new BackLoc task gets its order and external order IDs from the original task
            // and carries only the one matched detail.
            DeviceInteractiveTask.SendTask(LpnDeviceInteractiveTask.Operate.BackLoc.ToString(), new DeviceTaskDTO { ORDER_ID = TaskDevice.ORDER_ID, EXTERNAL_ORDER_ID = TaskDevice.EXTERNAL_ORDER_ID }, new List<device_interactive_task_detail> { TaskDetail });
            DeviceInteractiveTask.ResetToForNewTask();
            LogEx.LogInfo("新生成的设备任务".R() + DeviceInteractiveTask.DeviceInteractiveTaskId);
            this.Commit();
        }

        /// <summary>
        /// 处理备货设备任务
        /// </summary>
        public void HandlingDeviceTasks(string TaskId)
        {
            // The lock key is this method's name plus the task ID, scoped to the current
            // warehouse. The same task cannot be handled twice at once, and the lock is released
            // when the using block ends.
            using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(HandlingDeviceTasks), TaskId))
            {
                locker.SetWhId(_unity.GetWhGid());
                locker.Lock();
                var _taskData = _unity.Resolve<CacheDeviceInteractiveTaskData>();
                var _shippingRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
                _taskData.Init(TaskId);
                _taskData.Get();
                var taskDetails = _taskData.GetDetails();
                var _owenrIds = taskDetails.Select(x => x.OWNER_ID).Distinct();
                var _skuIds = taskDetails.Select(x => x.SKU_ID).Distinct();
                var _lpnIds = taskDetails.Select(x => x.LPN_ID).Distinct();
                // The inventory query filters on each ID set separately, so it can return owner,
                // SKU and LPN combinations that are not in the task. Only keys built from task
                // details are read later. For example, two rows for one owner, SKU and LPN with
                // quantities 5 and 3 sum to 8.
                var data = _repo.GetByQuery<vinventory_std>(x => _lpnIds.Contains(x.LPN_ID) && _owenrIds.Contains(x.OWNER_ID) && _skuIds.Contains(x.SKU_ID))
                .GroupBy(x => CommonMethod.GenerateUniqueKey(x.OWNER_ID,
               x.SKU_ID, x.LPN_ID),
               y => y.INV_QTY,
               (x, y) => new
               {
                   Key = x,
                   ITEM1 = y.Sum(x => x)
               })
                .ToDictionary(x => x.Key, y => y.ITEM1);

                var ShippingOrders = taskDetails.Select(x => x.ORDER_ID).Distinct().ToList();
                // Loads the related data for all orders at once; Register then selects one order
                // from it inside the loop.
                _shippingRelatedData.Fill(null, null, null, ShippingOrders, null, false, false, null, null, null, null, null, null, null, null, null, null, null);
                _unitOfWorkWrap.ProhibitCommit();
                // Details are handled order by order. Orders whose SO_UDF11 is B are skipped
                // entirely, so their details get no update, not even UPDATED_DATE.
                foreach (var item in taskDetails.GroupBy(x => x.ORDER_ID))
                {
                    _shippingRelatedData.Register(item.Key);
                    if (_shippingRelatedData.GetUdf().SO_UDF11 != "B")
                    {
                        var stockupDetails = _shippingRelatedData.GetStockupDetails();
                        foreach (var taskDetail in item.ToList())
                        {
                            // A fresh entity holds only the fields to change; BatchUpdate writes
                            // it onto the row that has the detail's GUID.
                            var UpdateTaskDetail = new device_interactive_task_detail();
                            var Key = CommonMethod.GenerateUniqueKey(taskDetail.OWNER_ID,
                                                                 taskDetail.SKU_ID,
                                                                 taskDetail.LPN_ID);
                            if (data.ContainsKey(Key))
                                UpdateTaskDetail.DITD_UDF7 = data[Key].ToString();

                            var stockupDetail = stockupDetails.FirstOrDefault(x => x.LINE_ID == taskDetail.DETAIL_LINE_ID);
                            // The error below is logged when no stock-up line matches. It is also
                            // logged when a line matches but LOT_ATTR04 is empty or has no slash.
                            if (stockupDetail != null && stockupDetail.LOT_ATTR04.IsNotNullOrEmpty() && stockupDetail.LOT_ATTR04.Contains("/"))
                            {
                                var splitstr = stockupDetail.LOT_ATTR04.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                // Empty parts are dropped before counting. A/B/C sets UDF8 A and
                                // UDF9 B and ignores C. /X leaves one part, sets nothing and logs
                                // nothing.
                                if (splitstr.Length >= 2)
                                {
                                    UpdateTaskDetail.DITD_UDF8 = splitstr[0];
                                    UpdateTaskDetail.DITD_UDF9 = splitstr[1];
                                }
                            }
                            else
                                LogEx.LogError($"{"设备任务".R()}{taskDetail.DEVICE_INTERACTIVE_TASK_ID}{"行号".R()}{taskDetail.DETAIL_LINE_ID}{"未匹配到备货明细".R()}");
                            UpdateTaskDetail.UPDATED_DATE = DateTime.Now;
                            _unitOfWorkWrap.BatchUpdate(new QueryModel
                            {
                                Items = new List<ConditionItem>()
                     {
                         new ConditionItem("GUID",QueryMethod.Equal,taskDetail.GUID)
                     }
                            }, UpdateTaskDetail, false);
                        }
                    }

                }
                // Commits all batch updates of the task in one go, still inside the lock.
                this.Commit();
            }
        }

        /// <summary>
        /// 设置属性默认值
        /// </summary>
        private void SetDefaultValue(List<ShippingOrderEditDTO> shippingOrderEditDTOList)
        {
            shippingOrderEditDTOList.ForEach(orderEditDTO =>
            {
                // Every order is reset to status 10; only an empty source code gets the FromEdi
                // default.
                if (orderEditDTO.ORDER_FROM_SC.IsNullOrEmpty())
                    orderEditDTO.ORDER_FROM_SC = "FromEdi";
                orderEditDTO.ORDER_STATUS_SC = "10";
                // Lines with quantity zero or less are removed; an empty or null detail list is
                // left untouched.
                if (!StringHelper.IsEmpty(orderEditDTO.ShippingOrderDetailList))
                    //过滤行：移除 OrderQty <= 0的
                    orderEditDTO.ShippingOrderDetailList.RemoveAll(x => x.ORDER_QTY <= 0);
            });
        }

        /// <summary>
        /// 设置是否转换值
        /// </summary>
        public void SetIsConvertValue(bool isConvertValue)
        {
            // Chooses the path ConvertValue takes: generic value conversion, or looking order
            // types up in the code table.
            _isConvertValue = isConvertValue;
        }

        /// <summary>
        /// 转换订单类型
        /// </summary>
        private void ConvertValue(List<ShippingOrderEditDTO> shippingOrderEditDTOList)
        {
            if (_isConvertValue)
                shippingOrderEditDTOList.ForEach(n => n = n.ToConvertValue<ShippingOrderEditDTO>(false, 1));
            else
            {
                // One query covers all distinct order types. It matches code-table rows of type
                // ShippingOrderType by code, by Chinese description or by English description.
                var orderTypes = shippingOrderEditDTOList.Select(n => n.ORDER_TYPE_SC).Distinct().ToList();
                var dicOrderTypes = _repo.GetQueryableByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "ShippingOrderType" && (orderTypes.Contains(n.SYS_CODE) || orderTypes.Contains(n.SYS_CODE_DESCR_CH) || orderTypes.Contains(n.SYS_CODE_DESCR_EN)), false).ToList();
                shippingOrderEditDTOList.ForEach(item =>
                {
                    // A match on code comes first, then the Chinese description, then the English
                    // one. For example, a type given as an English description is replaced by that
                    // row's code. A value that matches nothing stays as it was.
                    var orderType = dicOrderTypes.FirstOrDefault(n => n.SYS_CODE == item.ORDER_TYPE_SC)
                        ?? dicOrderTypes.FirstOrDefault(n => n.SYS_CODE_DESCR_CH == item.ORDER_TYPE_SC)
                        ?? dicOrderTypes.FirstOrDefault(n => n.SYS_CODE_DESCR_EN == item.ORDER_TYPE_SC);
                    if (orderType != null)
                        item.ORDER_TYPE_SC = orderType.SYS_CODE;
                });
            }
        }

        /// <summary>
        /// 出库单备货校验
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        public void OrderStockupCheck(string shippingOrderId, List<string> orderTypes)
        {
            // Empty entries are dropped, so SO1,,SO2 gives SO1 and SO2.
            var orderIds = shippingOrderId.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Keeps only the orders whose type is in the given list and whose IS_WAVE is N. These
            // are the orders that may not be stocked up; if any remain, it throws and lists them
            // through Plain with 100 and a comma.
            orderIds = _repo.GetQueryableByQuery<shipping_order>(x => orderIds.Contains(x.SHIPPING_ORDER_ID) && orderTypes.Contains(x.ORDER_TYPE_SC) && x.IS_WAVE == "N", false).Select(x => x.SHIPPING_ORDER_ID).ToList();
            if (!StringHelper.IsEmpty(orderIds))
                throw new BusinessException($"出库单{orderIds.Plain(100, ",")}不允许执行备货");
        }
    }
}
