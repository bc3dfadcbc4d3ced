/*
 * Launches stock-up device tasks for shipping orders that a query filter selects. The public entry
 * resolves the order ids from the caller's request and locks each id under one named lock. It then
 * blocks commits on the unit-of-work wrapper and calls the dispatch overload with a setting from a
 * caller-supplied function, such as GenerateLaunchDeviceTaskSettingForWave or
 * GenerateLaunchDeviceTaskSettingForOrder. The dispatch sends one request for all orders, or one
 * request per order, or, when an equipment id is set, one task for each location, target location,
 * LPN and order group built from stock-up details. Values stored by the Set methods stay on the
 * instance and are shared by these calls, and the final commit is handed a callback that sends
 * asynchronous task-refresh messages.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWork.EFEx;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class LaunchOutboundStockupDeviceTask : AppServiceBase
    {
        public LaunchOutboundStockupDeviceTask(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _repo = unity.Resolve<CrudRepositoryBase>();
            _shippingReatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        /// <summary>
        /// Repository used for the equipment lookup, the order id query and the stock-up detail
        /// reads.
        /// </summary>
        private CrudRepositoryBase _repo;
        private CacheShippingOrderRelatedData _shippingReatedData;

        /// <summary>
        /// Request reused for every dispatch; its Options.Filter is overwritten before each send,
        /// so the caller's own request only serves to pick the order ids.
        /// </summary>
        private DeviceInteractiveTaskRequestDTO _deviceInteractiveTaskRequest;

        /// <summary>
        /// 设备信息
        /// </summary>
        private equipment_management _equipment;

        /// <summary>
        /// 设备ID
        /// </summary>
        private string _equipmentId;

        /// <summary>
        /// 波次模版信息列表
        /// </summary>
        private List<WaveTemplateExtendedInfo> _waveTemplateExtendedInfos;
        /// <summary>
        /// 波次创建时原始实体
        /// </summary>
        private WaveEditDTO _wave;

        /// <summary>
        /// 设备信息
        /// </summary>
        public equipment_management Equipment => _equipment;

        /// <summary>
        /// 初始化
        /// </summary>
        private void Initialization()
        {
            // Defaults: the operation name is Stockup and the options start empty.
            _deviceInteractiveTaskRequest = new DeviceInteractiveTaskRequestDTO
            {
                Operation = "Stockup",
                Options = new DeviceInteractiveTaskOptions()
            };

            // Built-in template settings, two grouping by LPN and two by order plus LPN;
            // SetWaveTemplateSetting can replace any of them with an entry that has the same
            // WAVE_TEMPLATE_ID.
            _waveTemplateExtendedInfos = new List<WaveTemplateExtendedInfo>
            {
                    new WaveTemplateExtendedInfo("A区","",GroupType.GroupByLpn),
                    new WaveTemplateExtendedInfo("F区","",GroupType.GroupByLpn),
                    new WaveTemplateExtendedInfo("E区货到人","E区货到人",GroupType.GroupByOrderAndLpn),
                    new WaveTemplateExtendedInfo("E区视觉拣选","E区货到人",GroupType.GroupByOrderAndLpn)
            };
        }
        /// <summary>
        /// 设置波次创建时的原始实体
        /// </summary>
        /// <param name="wave"></param>
        public void SetWaveEditDTO(WaveEditDTO wave)
        {
            // Must be set before GenerateLaunchDeviceTaskSettingForWave, which reads this wave's
            // WAVE_TEMPLATE_ID.
            _wave = wave;
        }
        /// <summary>
        /// 设置波次模版设置信息
        /// </summary>
        /// <param name="waveTemplateExtendedInfoList"></param>
        public void SetWaveTemplateSetting(List<WaveTemplateExtendedInfo> waveTemplateExtendedInfoList)
        {
            // An empty list leaves the current settings unchanged.
            if (waveTemplateExtendedInfoList.IsEmpty())
            {
                return;
            }
            foreach (var waveTemplateExtendedInfo in waveTemplateExtendedInfoList)
            {
                // Entries without a template id are skipped, since they could never be matched by
                // GenerateLaunchDeviceTaskSettingForWave.
                if (!waveTemplateExtendedInfo.WAVE_TEMPLATE_ID.IsNullOrEmpty())
                {
                    // An entry whose id is already present replaces the old one: the match is
                    // removed and the new entry appended, so if the input repeats an id the last
                    // one wins. Example: settings X,Y plus input Y2,Z (Y2 having Y's id) give
                    // X,Y2,Z.
                    WaveTemplateExtendedInfo existInfo = _waveTemplateExtendedInfos.FirstOrDefault(x => x.WAVE_TEMPLATE_ID == waveTemplateExtendedInfo.WAVE_TEMPLATE_ID);
                    if (existInfo != null)
                    {
                        _waveTemplateExtendedInfos.Remove(existInfo);
                    }
                    _waveTemplateExtendedInfos.Add(waveTemplateExtendedInfo);
                }
            }
        }
        /// <summary>
        /// 设置设备
        /// </summary>
        /// <param name="equipmentId"></param>
        public void SetEquipmentId(string equipmentId)
        {
            // An empty id is ignored and keeps any equipment set earlier.
            if (equipmentId.IsNullOrEmpty())
            {
                return;
            }
            _equipmentId = equipmentId;
            // The lookup must run before the check, which throws a BusinessException naming the id
            // when no equipment_management row matches; the id is stored first, so after a failure
            // _equipmentId still holds the unknown id.
            GetEquipment();
            CheckEquipmentIsExist();
        }

        /// <summary>The equipment with the set equipment id (null when there is none).</summary>
        private void GetEquipment()
        {
            _equipment = _repo.Get<equipment_management>(n => n.EQUIPMENT_ID == _equipmentId, true);
        }

        /// <summary>Launches the stock-up device tasks of the request's orders (DeviceTaskAppService.LaunchShippingOrderStockupDeviceTask).</summary>
        private void LaunchOutBoundDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            // The device task service is resolved from the work context on each call.
            Unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.DeviceTaskAppService>().LaunchShippingOrderStockupDeviceTask(deviceInteractiveTaskRequest);
        }

        /// <summary>
        /// 检查设备是否存在
        /// </summary>
        private void CheckEquipmentIsExist()
        {
            if (_equipment == null)
            {
                throw new BusinessException(R("未查找到设备[" + _equipmentId + "]"));
            }
        }

        /// <summary>
        /// 按照波次ID生成设备
        /// </summary>
        /// <returns></returns>
        public LaunchDeviceTaskSetting GenerateLaunchDeviceTaskSettingForWave()
        {
            // Throws a BusinessException naming the template id when no stored setting has the
            // wave's WAVE_TEMPLATE_ID; otherwise the matching setting is returned.
            var db = _waveTemplateExtendedInfos.FirstOrDefault(x => x.WAVE_TEMPLATE_ID == _wave.WAVE_TEMPLATE_ID);
            CheckWaveTemplateSettingIsExist(db, _wave.WAVE_TEMPLATE_ID);
            return db;
        }

        /// <summary>
        /// 检查波次模版配置是否存在
        /// </summary>
        /// <param name="waveTemplateExtendedInfo"></param>
        /// <param name="waveTemplateId"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckWaveTemplateSettingIsExist(WaveTemplateExtendedInfo waveTemplateExtendedInfo, string waveTemplateId)
        {
            if (waveTemplateExtendedInfo == null)
            {
                throw new BusinessException(R("未获取到波次模版ID[" + waveTemplateId + "]的配置信息"));
            }
        }

        /// <summary>
        /// 按照OrderId生成设备任务
        /// </summary>
        /// <returns></returns>
        public LaunchDeviceTaskSetting GenerateLaunchDeviceTaskSettingForOrder()
        {
            // The group type is always order plus LPN; the equipment id is whatever SetEquipmentId
            // last stored, and when it is null or empty the dispatch falls back to one request per
            // order.
            return new LaunchDeviceTaskSetting
            {
                EQUIPMENT_ID = _equipmentId,
                GROUP_TYPE = GroupType.GroupByOrderAndLpn
            };
        }

        /// <summary>
        /// 发起出库发货备货作业任务设备任务
        /// </summary>
        /// <param name="deviceInteractiveTaskRequest"></param>
        /// <param name="GenLaunchDeviceTaskSetting"></param>

        public void LaunchStockupDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest, Func<LaunchDeviceTaskSetting> GenLaunchDeviceTaskSetting)
        {
            // One named lock scope covers the whole launch; the using block disposes the lock
            // manager even when an exception is thrown.
            using (var QuantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("StockupTaskDeviceTask"))
            {
                // Order ids are resolved before any lock is taken, so an empty filter or no
                // matching order throws without locking.
                List<string> shipppingOrderIds = GetShipppingOrderIds(deviceInteractiveTaskRequest);

                QuantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));



               
                foreach (var item in shipppingOrderIds)
                {
                    // Each order id is initialised and locked in turn on the same manager, within
                    // the warehouse set just above.
                    QuantumLockManager.Init(item);
                    QuantumLockManager.Lock();
                }
                // Commit is prohibited on the wrapper before the dispatch, and the single commit
                // goes through AppServiceCommon.Commit afterwards.
                UnitOfWorkWrap.ProhibitCommit();

               

                // The setting function runs only after the locks are held; a wave with no matching
                // template setting throws here.
                LaunchStockupDeviceTask(shipppingOrderIds ,GenLaunchDeviceTaskSetting());

                // SendMessage is passed to the commit helper as its callback rather than called
                // directly.
                AppServiceCommon.Commit(this, () =>
                {
                    SendMessage();
                });
            }
        }

        /// <summary>
        /// 根据deviceInteractiveTaskRequest筛选条件，获取出库单ID列表
        /// </summary>
        /// <param name="deviceInteractiveTaskRequest"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        private List<string> GetShipppingOrderIds(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            //未设置过滤条件
            if (deviceInteractiveTaskRequest.Options.Filter.IsEmpty())
            {
                // A request without filter conditions is rejected, so the query can never select
                // every shipping order.
                throw new BusinessException(R("未设置查询参数"));
            }
            SearchParameters model = new SearchParameters
            {
                QueryModel = new QueryModel
                {
                    Items = deviceInteractiveTaskRequest.Options.Filter

                }
            };
            // One page of at most 9999 v_shipping_list rows is read, which caps the number of
            // orders per launch.
            model.PageInfo.PageSize = 9999;

            List<string> ShipppingOrderIds
                = _repo.GetByPage<v_shipping_list>(
                    model
                )
                .Select(x => x.SHIPPING_ORDER_ID)
                .ToList();

            // No matching order is an error rather than a silent no-op.
            if (ShipppingOrderIds.IsEmpty())
            {
                //未查询到符合条件的出库单
                throw new BusinessException(R("未查询到符合条件的出库单"));
            }

            return ShipppingOrderIds;
        }

        /// <summary>
        ///  备货出库发货作业 设备任务发起测试
        /// </summary>
        /// <param name="shippingOrderIds">出库单ID列表</param>
        /// <param name="launchDeviceTaskSetting">设备任务配置信息</param>
        /// <exception cref="BusinessException"></exception>
        public void LaunchStockupDeviceTask(List<string> shippingOrderIds, LaunchDeviceTaskSetting launchDeviceTaskSetting)
        {
            // GroupByLpn ignores the equipment id and sends one request for all orders; any other
            // group type with an equipment id builds tasks per stock-up group for that equipment;
            // otherwise one request per order is sent. Example: three orders with
            // GroupByOrderAndLpn and no equipment give three LaunchOutBoundDeviceTask calls.
            if (launchDeviceTaskSetting.GROUP_TYPE == GroupType.GroupByLpn)
            {
                LaunchStockupDeviceTaskGroupByLpn(shippingOrderIds);
            }
            else if (launchDeviceTaskSetting.EQUIPMENT_ID.IsNotNullOrEmpty())
            {
                // Setting the equipment here reloads it and throws if it does not exist.
                SetEquipmentId(launchDeviceTaskSetting.EQUIPMENT_ID);
                LaunchStockupDeviceTaskGroupByOrderUnionLpnAndDesignateEquipment(shippingOrderIds);
            }
            else
            {
                LaunchStockupDeviceTaskGroupByOrderUnionLpn(shippingOrderIds);
            }
        }
        /// <summary>
        /// 按照LPN分组，发起出库发货备货作业任务设备任务
        /// </summary>
        /// <param name="shippingOrderIds">出库单ID列表</param>
        private void LaunchStockupDeviceTaskGroupByLpn(List<string> shippingOrderIds)
        {

            // A single IN condition whose Value is the array of all order ids.
            _deviceInteractiveTaskRequest.Options.Filter = new List<ConditionItem>
            {
                new ConditionItem
                {
                    Field = nameof(shipping_order_detail.SHIPPING_ORDER_ID),
                    Method = QueryMethod.IN,
                    Value = shippingOrderIds.ToArray()
                }
            };
            LaunchOutBoundDeviceTask(_deviceInteractiveTaskRequest);
        }
        /// <summary>
        /// 按照出库单+LPN 分组，发起出库发货备货作业任务设备任务
        /// </summary>
        /// <param name="shippingOrderIds">出库单ID列表</param>
        private void LaunchStockupDeviceTaskGroupByOrderUnionLpn(List<string> shippingOrderIds)
        {
            // The filter is replaced by an EQUALS condition on each pass, so afterwards only the
            // last order's filter remains on the shared request.
            foreach (var shippingOrderId in shippingOrderIds)
            {
                _deviceInteractiveTaskRequest.Options.Filter = new List<ConditionItem>
                {
                    new ConditionItem
                    {
                        Field = nameof(shipping_order_detail.SHIPPING_ORDER_ID),
                        Method = QueryMethod.EQUALS,
                        Value = shippingOrderId
                    }
                };
                LaunchOutBoundDeviceTask(_deviceInteractiveTaskRequest);
            }
        }

        /// <summary>
        /// 按照出库单+LPN 分组，发起出库发货备货作业任务设备任务且指定设备
        /// </summary>
        /// <param name="ShippingOrderIds">出库单ID列表</param>

        private void LaunchStockupDeviceTaskGroupByOrderUnionLpnAndDesignateEquipment(List<string> ShippingOrderIds)
        {
            // An empty list returns without sending anything.
            if (ShippingOrderIds.IsEmpty())
            {
                return;
            }
            // The order cache is filled for all ids up front so each group below can register and
            // read back its shipping order.
            _shippingReatedData.Fill(ShippingOrderIds);
            // Only details still New, flagged IS_CREATE_DEVICE_TASK = Y (the flag
            // StockCommitBeforeProcess.GenerateDeviceTask sets) and with an empty EQUIPMENT_CODE
            // are taken.
            List<shipping_stockup_detail> stockupItems = _repo.GetQueryableByQuery<shipping_stockup_detail>
                (n => ShippingOrderIds.Contains(n.SHIPPING_ORDER_ID)
                 &&
                 n.STOCKUP_STATUS_SC== OrderStockupStatus.New&&
                 n.IS_CREATE_DEVICE_TASK == "Y" &&
                 n.EQUIPMENT_CODE==""
                 ).ToList();
            if (stockupItems.IsEmpty())
            {
                throw new BusinessException(R("未查询到待生成设备任务的备货明细"));
            }
            // Rows whose LPN or order id is empty after GetRealString are dropped; the rest are
            // grouped by location, target location, LPN and order. Example: order A with three
            // rows on LPN1 and three on LPN2, all between the same two locations, gives two groups
            // and two tasks.
            var groupedStockupItems = stockupItems.
                Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n.GetLpnId())) && ! string.IsNullOrEmpty(CommonMethod.GetRealString(n.GetOrderId())))
                .GroupBy(n => CommonMethod.GenerateUniqueKey(n.GetLoc(),n.GetToLoc(),n.GetLpnId(), n.GetOrderId()));
            // One processor, resolved by the shipping-device module name, is reused for all
            // groups.
            var deviceInteractiveTaskProcessor = Unity.Resolve<DeviceInteractiveTaskBase>(Module.ShippingDevice.ToString());
            foreach (var group in groupedStockupItems)
            {
                // The group's order is taken from its first row; every row in a group shares it
                // because the order id is part of the key.
                _shippingReatedData.Register(group.FirstOrDefault().SHIPPING_ORDER_ID);

                // Task info and device info are registered again for each group because the
                // processor is reset after every send.
                deviceInteractiveTaskProcessor.RegisterTaskInfo(
                    _deviceInteractiveTaskRequest.Operation,
                    _deviceInteractiveTaskRequest.Options
                );
                deviceInteractiveTaskProcessor.SetDeviceInfo(
                    string.Empty,
                    Equipment
                );
                deviceInteractiveTaskProcessor
                    .SendTask
                        <shipping_order, List<shipping_stockup_detail>
                        >(
                        _deviceInteractiveTaskRequest.Operation,
                        _shippingReatedData.GetOrder(),
                        group.ToList()
                        );

                deviceInteractiveTaskProcessor.ResetToForNewTask();

                // Both resets run after every send, before the next group registers its info.
                deviceInteractiveTaskProcessor.Reset();
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        private void SendMessage()
        {
            TaskContextWithWh taskContext = new TaskContextWithWh(Unity);
            // The two refresh triggers, one for stock-up tasks and one for outbound tasks, run
            // asynchronously with the warehouse id from the task context.
            taskContext.RunAsync
            (
                taskWorkContext =>
                {
                    SignalRService.SignalRProxyService.TriggerTasksGetRequest(TriggerTaskRequestModel.Stockup(), taskWorkContext.WarehouseId);
                    SignalRService.SignalRProxyService.TriggerTasksGetRequest(WmsRequestModel.WmsTasksRequestModel.OutboundRequestWithLocationNameOnly(), taskWorkContext.WarehouseId);
                }
            );
        }
    }
}
