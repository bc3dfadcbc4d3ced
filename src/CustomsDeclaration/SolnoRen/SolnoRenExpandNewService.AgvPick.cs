/*
 * Exposes the web API operations that devices, the warehouse control system and outside systems
 * call for forklift/AGV picking, device task feedback, shipping order saving, stock moves and
 * stockup tasks. Most write operations follow the same order: validate input, prime the shared
 * order cache, take a warehouse-scoped lock per order or task, hand the work to a resolved process
 * or service, then commit and release the lock in a finally block. The order cache and unit of
 * work are shared state: the cache must be filled before AgvPickProcess is initialised, and each
 * operation ends with a single commit. Several operations queue event-log messages asynchronously
 * after committing.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using FunctionStatusProxyService;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.Work;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Modular;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Core;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public class SolnoRenExpandNewService : AppServiceBase
    {
        /// <summary>
        /// Container used to resolve every collaborating service and process, so each resolved
        /// object shares this request's scope.
        /// </summary>
        private IWmsWorkContext _unity;
        /// <summary>
        /// Generic repository used for direct reads by id or query, for example containers, device
        /// tasks and shipping orders.
        /// </summary>
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Unit of work that operations update through, mark with ProhibitCommit, or commit
        /// directly.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private scmwmsContext _dbContext;
        /// <summary>
        /// Order cache that the AGV operations fill with the order ids and related data before they
        /// resolve AgvPickProcess, which then reads from it.
        /// </summary>
        private CacheShippingOrderRelatedData _shippingRelatedData; // 订单相关数据
        private CacheOwnerInfo _ownerInfo;
        /// <summary>
        /// Reads the data context from the wrapped unit of work and resolves the repository and
        /// caches once, so every method on this instance works against the same context.
        /// </summary>
        public SolnoRenExpandNewService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // Turns on generic value conversion for BatchSaveShippingOrder by default;
            // SetIsConvertValue switches it to the order-type lookup instead.
            _isConvertValue = true;
            _unity = unity;
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitOfWorkWrap = unitOfWorkWrap;
            _dbContext = unitOfWorkWrap.UnitOfWork.DataContext;
            _shippingRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            _ownerInfo = _unity.Resolve<CacheOwnerInfo>();
        }

        private bool _isConvertValue = true;

        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                return Utility.GetLoginUser();
            }
        }

        /// <summary>
        /// Returns the page that was requested, applying the paging in memory: the caller's page is
        /// turned into skip/take, and then up to 9999 rows are fetched in one query. For example,
        /// page 3 with size 20 gives skip 40 and take 20.
        /// </summary>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public List<object> GetAgvOrders(SearchParameters search)
        {
            // Computed before PageInfo is replaced, because the replacement overwrites the
            // caller's page and size.
            int skip = (search.PageInfo.CurrentPage - 1) * search.PageInfo.PageSize;
            int take = search.PageInfo.PageSize;
            search.PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo() { PageSize = 9999, CurrentPage = 1 };
            var vshippinglist = _unity.Resolve<IShippingService>().SearchVList(search);
            // The ids of the fetched rows set the scope of AgvPickProcess, which then receives the
            // fetched view rows themselves, so it does not query them again.
            var shippingOrderDic = vshippinglist.Select(x => x.SHIPPING_ORDER_ID).ToList();
            var agvsv = _unity.Resolve<AgvPickProcess>();
            agvsv.Init(shippingOrderDic, null);
            agvsv.SetVOrders(vshippinglist);
            var allorders = agvsv.GetAgvOrders();
            return allorders.Skip(skip).Take(take).Cast<object>().ToList();
        }


        /// <summary>
        /// Guards input shared by the AGV operations. A row that has no ShippingContainerId always
        /// fails, and the message lists every such order id. With the flag set, every row must also
        /// have a staging area that no other row uses. For example, areas A, A and B give 2
        /// distinct values for 3 rows, so the call throws.
        /// </summary>
        private void CheckAgvPickDetail(List<AgvPickDTO> datas,bool IsCheckPlaceStagingArea = false)
        {
            if (IsCheckPlaceStagingArea)
            {
                if (datas.Any(x => string.IsNullOrEmpty(x.PlaceStagingArea)))
                {
                    throw new BusinessException("存在未绑定暂存区的订单");
                }
                // Compares the distinct area count with the row count, so any repeated area is
                // rejected, including a repeat within the same order.
                if (datas.Select(x => x.PlaceStagingArea).Distinct().Count() != datas.Count())
                {
                    throw new BusinessException("存在重复绑定的暂存区");
                }
            }
            var errorData = datas.Where(x => string.IsNullOrEmpty(x.ShippingContainerId)).ToList();
            if (errorData.Any())
            {
                throw new BusinessException("订单" + string.Join(",", errorData.Select(x => x.ShipingOrderId)) + "未匹配到发货容器");
            }
        }

        #region 叉车如果大于等于一片箱子匹配多个订单出任务入库任务成功后调用接口
        /// <summary>
        /// ZL-01大型可立机器人包装调用入库任务接口
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="Options"></param>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void AgvPickCall(List<AgvPickDTO> datas,DeviceInteractiveTaskOptions Options)
        {
            //检测集运单是否存在暂存区,发货容器,一个订单存在多个暂存区的情况
            CheckAgvPickDetail(datas,true);
            // Order ids in input order; duplicates are kept and passed on as they are to the cache
            // and the process.
            var shippingOrderDic = datas.Select(x => x.ShipingOrderId).ToList();
            // Primes the order cache for these ids before locking. Empty typed lists are passed in
            // the argument positions this operation uses, and null in the rest.
            _shippingRelatedData.Fill(shippingOrderDic, new List<shipping_order>(), null, null, null, null,
                new List<shipping_transport>(), null,
                new List<shipping_stockup_detail>(), null,
                new List<shipping_pick_detail>(),
                null, null, null, null, null, null, null, null);
            // A named lock manager that is initialised and locked once per order below. It is
            // disposed in the finally block, so every lock taken is released even when the pick
            // call throws.
            QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("AgvPickCall");
            try
            {
                // Scopes the lock keys to the current warehouse before any key is initialised.
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                foreach (var item in datas)
                {
                    // Each order is locked with the NoWait condition before any work starts, so
                    // the process runs only after all the orders in the batch are locked.
                    quantumLockManager.Init(item.ShipingOrderId, null, QuantumLockManagerProxy.LockCondition.NoWait);
                    quantumLockManager.Lock();
                }
                var sv = _unity.Resolve<AgvPickProcess>();
                // The process is scoped to these orders and device rows. The device options are
                // set before AgvPickCall so the task it creates can use them.
                sv.Init(shippingOrderDic,datas);
                sv.SetDeviceInteractiveTaskOptions(Options);
                sv.AgvPickCall();
            }finally
            {
                if(quantumLockManager != null)
                {
                    (quantumLockManager as IDisposable).Dispose();
                }
            }
        }
        #endregion


        #region 叉车拣货模式获取拣货推荐给到设备  With ZL_002_02
        /// <summary>
        /// 根据集运单获取拣货推荐给到设备  With ZL_002_02
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="fromlpn"></param>
        /// <returns></returns>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public object GetAgvPickData(List<AgvPickDTO> datas,string fromlpn)
        {
            // Only the container check runs here; staging areas are not required to get pick data.
            CheckAgvPickDetail(datas);
            var shippingOrderDic = datas.Select(x => x.ShipingOrderId).ToList();
            //获取订单信息
            _shippingRelatedData.Fill(shippingOrderDic, new List<shipping_order>(), null, null, null, null, null, null,
                new List<shipping_stockup_detail>(), null,
                new List<shipping_pick_detail>(),
                null, null, null, null,
                x => x.LPN_ID == fromlpn,
                null, null, null);
            var sv = _unity.Resolve<AgvPickProcess>();
            sv.Init(shippingOrderDic, datas, fromlpn);
            return sv.GetAgvPickData();
        }
        #endregion


        #region 叉车拣货模式拣货确认  With ZL_002_04

        /// <summary>
        /// 叉车拣货模式拣货确认  With ZL_002_04
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="skuId"></param>
        /// <param name="lpn"></param>
        /// <param name="Options"></param>
        /// <returns></returns>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public List<AgvPickDTO> AgvPickConfirm(List<AgvPickDTO> datas, string skuId,string lpn, DeviceInteractiveTaskOptions Options)
        {
            // Stays empty unless the commit callback runs and assigns the process's
            // completed-order list.
            var CompeteOrders = new List<AgvPickDTO>();
            CheckAgvPickDetail(datas);
            //拣货容器
            var Container = _repo.GetByID<container>(lpn);
            //检测容器有效性
            CheckContainerExit(Container, lpn);
            var containerService = _unity.Resolve<IShippingContainerServiceNew>();
            var shippingOrderDic = datas.Select(x => x.ShipingOrderId).ToList();
            
            // Caches the orders and pick-related rows for this pallet and SKU. One filter keeps
            // rows whose TO_LPN_ID is lpn, whose SKU is skuId and whose SOWING_QTY is below
            // PICKED_QTY; the other keeps rows on pallet lpn for skuId.
            _shippingRelatedData.Fill(shippingOrderDic, new List<shipping_order>(), null, null, null, null, null, null,
                new List<shipping_stockup_detail>(), null,
                new List<shipping_pick_detail>(),
                null, null,
                x => x.TO_LPN_ID == lpn && x.SKU_ID == skuId && x.SOWING_QTY < x.PICKED_QTY,
                null,
                x => x.LPN_ID == lpn && x.SKU_ID == skuId,
                null, null, null);
            QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("AgvPickConfirm");
            try
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                foreach (var item in datas)
                {
                    // The lock key also carries the SKU and an "LPN:" prefixed pallet id, so it
                    // covers this pallet and SKU, not only the order.
                    quantumLockManager.Init(item.ShipingOrderId, null, QuantumLockManagerProxy.LockCondition.NoWait,skuId,"LPN:"+lpn);
                    quantumLockManager.Lock();
                }
                //所有订单过来拣货就算没完成都要复核拣货
                var agvPickService = _unity.Resolve<AgvPickProcess>();
                agvPickService.Init(shippingOrderDic, datas, lpn, skuId);
                agvPickService.SetDeviceInteractiveTaskOptions(Options);
                //检测数据
                agvPickService.LoadAgvConfirmProcessData();
                var ShippingOrderStockupConfirmSerice = _unity.Resolve<ShippingOrderStockupConfirmAppService>();
                // Gives the stockup confirm service the AGV process as its extra handler before
                // the manual confirms run.
                ShippingOrderStockupConfirmSerice.SetShippingStockupDetailExtra(agvPickService);
                foreach (var k in agvPickService.StockDetailDic)
                {
                    // Maps each stockup detail to its remaining quantity, STOCKUP_QTY minus
                    // PICKED_QTY, passed through GetDecReduce. For example, a detail with 10
                    // stocked up and 4 picked is confirmed for 6.
                    var DicData = k.Value.ToDictionary(x => x, x => CommonMethod.GetDecReduce(x.STOCKUP_QTY - x.PICKED_QTY));
                    ShippingOrderStockupConfirmSerice.ManualStockupConfirm(k.Key, DicData);
                }
                // Set after the stockup confirms and before packing, so the packing and sorting
                // work below are committed together in the AppServiceCommon.Commit call.
                _unitOfWorkWrap.ProhibitCommit();
                //这段代码拣货完成涉及到拣货事务预先提交,当订单已拣货完成,所有的订单会一次提交拣货事务,如果生产容器码失败,会导致订单已经拣货的问题
                foreach (var item in agvPickService.PickDetailDic)
                {
                    // Packs each order's pick details into its shipping container; this runs for
                    // each entry in PickDetailDic, whether or not the order is fully picked.
                    agvPickService.PackToContainer(item.Key, item.Value);
                }
                AppServiceCommon.Commit(this, () =>
                {
                    // The container is attached only inside the commit callback, just before
                    // sorting completion computes which orders are complete.
                    agvPickService.SetContainer(Container);
                    CompeteOrders = agvPickService.LpnSortingCompletedProcess();
                });         
            }
            finally
            {
                if (quantumLockManager != null)
                {
                    (quantumLockManager as IDisposable).Dispose();
                }
            }
            return CompeteOrders;
        }

        /// <summary>
        /// Rejects a pallet with no container record, or whose container has an empty
        /// CONTAINER_LOCATION or an empty CONTAINER_UDF1. AgvPickConfirm and AgvPickCompete both
        /// call this before they lock anything.
        /// </summary>
        private void CheckContainerExit(container Container, string lpn)
        {
            if (Container == null)
            {
                throw new BusinessException("来源托盘号" + lpn + "未匹配到容器");
            }
            if (string.IsNullOrEmpty(Container.CONTAINER_LOCATION))
            {
                throw new BusinessException("托盘号" + lpn + "匹配到的容器位置不能为空");
            }
            if (string.IsNullOrEmpty(Container.CONTAINER_UDF1))
            {
                throw new BusinessException("托盘号" + lpn + "匹配到的容器UDF1不能为空");
            }
        }
        #endregion

        #region 叉车拣货模式获取拣货完成信号  With ZL_002_06
        /// <summary>
        /// 根据集运单获取拣货完成信号  With ZL_002_06
        /// </summary>
        /// <param name="ShippingOrderIds"></param>
        /// <param name="datas"></param>
        /// <param name="fromlpn"></param>
        /// <returns></returns>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public string AgvPickCompete(List<string> ShippingOrderIds,List<AgvPickDTO> datas, string fromlpn)
        {
            
            //拣货容器
            var Container = _repo.GetByID<container>(fromlpn);
            //检测容器有效性
            CheckContainerExit(Container, fromlpn);
            // Fills the cache for ShippingOrderIds with orders, transport rows and shipping list
            // view rows; unlike the other AGV calls, this call uses no pick or stockup details.
            _shippingRelatedData.Fill(ShippingOrderIds, new List<shipping_order>(), null, null, null, null,
                new List<shipping_transport>(),
                null, null, null, null, null, null, null, null, null,
                new List<v_shipping_list>(),
                null, null);
            QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("AgvPickCompete");
            try
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                // Locks are keyed on the order ids in datas, while the process is scoped to
                // ShippingOrderIds; the two lists are passed in separately.
                foreach (var item in datas)
                {
                    quantumLockManager.Init(item.ShipingOrderId, null,QuantumLockManagerProxy.LockCondition.NoWait);
                    quantumLockManager.Lock();
                }
                var agvPickService = _unity.Resolve<AgvPickProcess>();
                agvPickService.Init(ShippingOrderIds, datas, fromlpn);
                agvPickService.SetContainer(Container);
                //绑定容器  已装代号：30  分单数 对应订单数 已拣托盘列表:[lpn1,lpn2] 关闭拣货任务,设备取消绑定 检测完成数==订单数,推送稍后拣好订单完成
                agvPickService.AgvPickCompleted();
                // The string result comes from the process after AgvPickCompleted has run, while
                // the locks are still held.
                return agvPickService.IsAllOrdersCompleted();
            }
            finally
            {
                if (quantumLockManager != null)
                {
                    (quantumLockManager as IDisposable).Dispose();
                }
            }
        }
        #endregion

        #region 立体区WCS设备任务反馈
        /// <summary>
        /// 立体区WCS设备任务反馈
        /// </summary>
        /// <param name="deviceInteractiveTaskId"></param>
        /// <param name="taskOperation"></param>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void FAreaDeviceTaskConfirm(string deviceInteractiveTaskId,TaskConfirmDTO taskOperation)
        {
            // Locks on the device task id itself, so two feedback calls for the same task cannot
            // run at the same time.
            QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager<DeviceTaskOperationDesc>("DeviceTaskConfirm", deviceInteractiveTaskId, null, QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();
                // Resolved from the container rather than the field. It is marked before the task
                // is closed and processed, so the whole sequence is committed once at the end.
                _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().ProhibitCommit();
                //关闭设备任务
                var srv = _unity.Resolve<ITaskControlService>();
                srv.Init(deviceInteractiveTaskId);
                //关闭设备任务明细
                srv.Complete();
                //反馈核心数据,执行业务数据逻辑
                var taskProcessor = _unity.Resolve<TaskProcessorFactory>();
                // The factory chooses the processor; the feedback operation is registered on it
                // before Execute.
                var taskCompletedService = taskProcessor.CreateInstance();
                taskCompletedService.RegisterTaskOperation(taskOperation);
                taskCompletedService.Execute();
                //关闭设备任务
                srv.ResponseComplete();
                AppServiceCommon.Commit(this, () =>
                {
                    SendMessage();
                    // Runs inside the commit helper together with the message send; an exception
                    // before this point means neither step runs.
                    taskCompletedService.AfterExecute();
                });
            }
            finally
            {
                if (quantumLockManager != null)
                {
                    (quantumLockManager as IDisposable).Dispose();
                }
            }
        }
        /// <summary>
        /// Queues event-log sending on a separate task context that carries the warehouse, so the
        /// messages are handled outside the current request's unit of work.
        /// </summary>
        private void SendMessage()
        {
            //发送消息队列后可能会导致异步数据处理,异步数据获取到日志数据,从而对账关闭设备任务条目导致BUG
            TaskContextExtensions.RunAsync(new TaskContextWithWh(_unity), taskUnity =>
            {
                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
            });
        }
        #endregion

        #region 堆垛机出入库,AGV入库,AGV出库任务  With ZL_002_09/ZL_002_11/ZL_002_12/ZL_002_13/ZL_002_14/ZL_002_15
        /// <summary>
        /// 堆垛机出入库,AGV入库,AGV出库任务  With ZL_002_09/ZL_002_11/ZL_002_12/ZL_002_13/ZL_002_14/ZL_002_15
        /// </summary>
        /// <param name="type"></param>
        /// <param name="lpn"></param>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void LpnAgvWcsAfterGenerationEvent(string type, string lpn)
        {
            // The pallet must have a container record; otherwise the call throws and nothing is
            // updated.
            var lpnContainer = _repo.GetByID<container>(lpn);
            if (lpnContainer == null)
            {
                throw new BusinessException("托盘号" + lpn + "未匹配到容器");
            }
            // Only "IN" and "OUT" change the load status. Any other type still updates and commits
            // the container, with its status left as it was.
            if (type == "IN")
            {
                lpnContainer.CONTAINER_LOAD_STATUS_SC = "1020";
            }
            else if (type == "OUT")
            {
                lpnContainer.CONTAINER_LOAD_STATUS_SC = "30";
            }
            // Updates and commits right away, without a lock or the shared commit helper.
            _unitOfWorkWrap.Update(lpnContainer);
            _unitOfWorkWrap.Commit();
        }
        #endregion

        #region 退货站点确认 With ZL_002_16

        /// <summary>
        /// 退货站点确认 With ZL_002_16
        /// </summary>
        /// <param name="Loc"></param>
        /// <param name="SkuId"></param>
        /// <param name="InvCountId"></param>
        /// <param name="LineId"></param>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void BackToWhConfirm(string Loc, string SkuId, string InvCountId,decimal LineId)
        {
            //通过盘点单反序列表插表查询得到原始设备任务明细数据,通过设备任务对比完成明细查询
            var deviceInteractiveTask= _repo.GetQueryableByQuery<device_interactive_task>(x => x.ORDER_ID == InvCountId && x.EXECUTE_STATUS == (int)DeviceInteractiveTaskStatus.Close && x.MODULE == Module.InvCount.ToString()).ToList();
            if (deviceInteractiveTask.Count == 0)
            {
                throw new BusinessException(C.R("未查找到符合条件的设备任务"));
            }
            var taskIds = deviceInteractiveTask.Select(x => x.DEVICE_INTERACTIVE_TASK_ID).ToList();
            // Takes the first detail, among all matching tasks, at the given location and SKU. It
            // is read without tracking, so the context does not track the row before it is
            // attached to the new task.
            var TaskDetail= _repo.GetQueryableByQuery<device_interactive_task_detail>(x => taskIds.Contains(x.DEVICE_INTERACTIVE_TASK_ID)&&x.LOC == Loc && x.SKU_ID == SkuId, false).AsNoTracking().FirstOrDefault();
            if (TaskDetail == null)
            {
                throw new BusinessException(C.R("未查找到符合条件的设备任务明细"));
            }
            LogEx.LogInfo(C.R("设备任务") + TaskDetail.DEVICE_INTERACTIVE_TASK_ID + C.R("明细GUID") + TaskDetail.GUID);
            var taskDetails = new List<device_interactive_task_detail>()
                {
                    TaskDetail
                };

            // Picks the task that owns the chosen detail so that its order and external order ids
            // are carried over to the new return task.
            var deviceInteractiveTask_new = deviceInteractiveTask.FirstOrDefault(x => x.DEVICE_INTERACTIVE_TASK_ID == TaskDetail.DEVICE_INTERACTIVE_TASK_ID);
            // Resolves the inventory-count device task handler by its module name; the new BackLoc
            // task is built on it.
            var task = this.Unity.Resolve<DeviceInteractiveTaskBase>(Module.InvCount.ToString());
            // Set before the task is sent, so the new task and its details are committed by the
            // single commit at the end.
            UnitOfWorkWrap.ProhibitCommit();
            DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequestDTO = new DeviceInteractiveTaskRequestDTO();
            deviceInteractiveTaskRequestDTO.Operation = LpnDeviceInteractiveTask.Operate.BackLoc.ToString();
            // Binds the return task to the equipment at the given location, and registers the
            // operation, before SendTask.
            task.BindingEquipment(Loc);
            task.RegisterTaskInfo(deviceInteractiveTaskRequestDTO.Operation, deviceInteractiveTaskRequestDTO.Options);
            task.SendTask<DeviceTaskDTO, List<device_interactive_task_detail>>(LpnDeviceInteractiveTask.Operate.BackLoc.ToString(), new DeviceTaskDTO() { ORDER_ID = deviceInteractiveTask_new.ORDER_ID, EXTERNAL_ORDER_ID = deviceInteractiveTask_new.EXTERNAL_ORDER_ID}, taskDetails);
            // Resets the handler after sending; the next line logs the id of the task that was
            // just created.
            task.ResetToForNewTask();
            LogEx.LogInfo(C.R("新生成的设备任务") + task.DeviceInteractiveTaskId);
            AppServiceCommon.Commit(this);
        }
        #endregion
        #region 堆垛机出入库任务开始后处理信号解锁  With ZL_002_10  和出入库任务处理方法无明显差别,业务逻辑为订单品名统一数量,需要回传订单品名的成本,批次属性01/02进行更新UDF8/UDF9值
        /// <summary>
        /// 堆垛机出入库任务开始后处理信号解锁  With ZL_002_10
        /// </summary>
        /// <param name="TaskId"></param>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void HandlingDeviceTasks(string TaskId)
        {
            //WCS备货需要用到库存数量,不建库存锁,只建设备任务锁
            QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("HandlingDeviceTasks", TaskId, null, QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();
                var cacheDeviceInteractiveData = _unity.Resolve<CacheDeviceInteractiveTaskData>();
                var cacheShippingOrderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
                cacheDeviceInteractiveData.Init(TaskId);
                cacheDeviceInteractiveData.Get();
                // Task detail rows loaded through the device task cache; the distinct owner, SKU
                // and pallet values drive the inventory query below.
                List<device_interactive_task_detail> deviceInteractiveTaskDetails = cacheDeviceInteractiveData.GetDetails();
                var _owenrIds = deviceInteractiveTaskDetails.Select(x => x.OWNER_ID).Distinct();
                var _skuIds = deviceInteractiveTaskDetails.Select(x => x.SKU_ID).Distinct();
                var _lpnIds = deviceInteractiveTaskDetails.Select(x => x.LPN_ID).Distinct();
                // The query matches any combination of the owner, SKU and pallet sets, then groups
                // by the owner/SKU/pallet key and sums INV_QTY. For example, two rows on the same
                // key with 3 and 5 give 8. Lookups below use only the exact key of each detail.
                var invs = _repo.GetByQuery<vinventory_std>(x => _lpnIds.Contains(x.LPN_ID) && _owenrIds.Contains(x.OWNER_ID) && _skuIds.Contains(x.SKU_ID)).GroupBy(x => CommonMethod.GenerateUniqueKey(x.OWNER_ID, x.SKU_ID, x.LPN_ID)).ToDictionary(x => x.Key, y => y.Sum(x => x.INV_QTY));
                var orderIds = deviceInteractiveTaskDetails.Select(x => x.ORDER_ID).Distinct().ToList();
                // Loads the UDF rows and stockup details for every order on the task, so GetUdf
                // and GetStockupDetails can be called after Register.
                cacheShippingOrderRelatedData.Fill(orderIds, null, null, null, null, null, null,
                    new List<shipping_udf>(),
                    new List<shipping_stockup_detail>{ },
                    null, null, null, null, null, null, null, null, null, null);
                UnitOfWorkWrap.ProhibitCommit();
                // Details are handled order by order; Register makes the cache return that order's
                // UDF and stockup data.
                foreach (var task in deviceInteractiveTaskDetails.GroupBy(x=>x.ORDER_ID))
                {
                    cacheShippingOrderRelatedData.Register(task.Key);
                    // Only orders whose SO_UDF11 is "B" get the extra fields; details of other
                    // orders are left unchanged.
                    if (cacheShippingOrderRelatedData.GetUdf().SO_UDF11 == "B")
                    {
                        //通过拣货明细获得交互明细
                        var stockupDetails = cacheShippingOrderRelatedData.GetStockupDetails();
                        foreach (var taskDetail in task.ToList())
                        {
                            // A partial entity carrying only the fields to write. It is applied by
                            // GUID through BatchUpdate, not attached to the context.
                            device_interactive_task_detail k = new device_interactive_task_detail();
                            var cacheKey = CommonMethod.GenerateUniqueKey(taskDetail.OWNER_ID, taskDetail.SKU_ID, taskDetail.LPN_ID);
                            if (invs.ContainsKey(cacheKey))
                            {
                                k.DITD_UDF7 = invs[cacheKey].ToString();
                            }
                            //取价格给到设备任务
                            var s = stockupDetails.FirstOrDefault(x => x.LINE_ID == taskDetail.DETAIL_LINE_ID);
                            // The stockup detail is matched by DETAIL_LINE_ID. LOT_ATTR04 must
                            // contain '/' to be split; empty pieces are dropped, so "12.5/L01"
                            // gives UDF8 "12.5" and UDF9 "L01", while "/L01" leaves one piece and
                            // sets neither field.
                            if (s != null && s.LOT_ATTR04.IsNotNullOrEmpty() && s.LOT_ATTR04.Contains("/"))
                            {
                                var serialArr = s.LOT_ATTR04.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                if (serialArr.Length >= 2)
                                {
                                    k.DITD_UDF8 = serialArr[0] ;
                                    k.DITD_UDF9 = serialArr[1];
                                }
                            }
                            else
                            {
                                // Logged when no stockup line matches, or when the matched line
                                // has an empty LOT_ATTR04 or one without '/'. UDF7 and the update
                                // date are written in these cases too.
                                LogEx.LogError($"{C.R("设备任务")}{taskDetail.DEVICE_INTERACTIVE_TASK_ID}{C.R("行号")}{taskDetail.DETAIL_LINE_ID}{C.R("未匹配到备货明细")}");
                            }
                            k.UPDATED_DATE = DateTime.Now;
                            UnitOfWorkWrap.BatchUpdate<device_interactive_task_detail>(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                            {
                                Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                                    {
                                        new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("GUID",Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EQ,taskDetail.GUID),
                                    }
                            }, k);

                        }
                    }
                }
                // A single commit covers every batch update made in the loop.
                AppServiceCommon.Commit(this);
            }
            finally
            {
                (quantumLockManager as IDisposable).Dispose();
            }
                
        }
        #endregion

        #region 新增或编辑出库单并执行分配动作采用DTO方式 With ZL_003_02
        /// <summary>
        /// 新增或编辑出库单并执行分配动作采用DTO方式 With ZL_003_02
        /// </summary>
        /// <param name="shippingOrderEditDTOList"></param>
        /// <param name="IsAllSucceedCommit">Y表示要求整体事务提交</param>
        /// <returns></returns>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public List<SyncResult> BatchSaveShippingOrder(List<ShippingOrderEditDTO> shippingOrderEditDTOList, string IsAllSucceedCommit)
        {
            List<SyncResult> resultList = new List<SyncResult>();

            var shippingOrderSrv = _unity.Resolve<IShippingOrderService>();
            // Auto-commit is turned off so that creates and edits are held in the unit of work
            // until the decision at the end.
            shippingOrderSrv.SetIsAutoCommit(false);
            // Defaults are applied before conversion, so a defaulted ORDER_FROM_SC and the status
            // are in place when values are converted.
            SetDefaultValue(shippingOrderEditDTOList);
            ConvertValue(shippingOrderEditDTOList);
            var isError = false;
            foreach (var shippingOrderEditDTO in shippingOrderEditDTOList)
            {
                try
                {
                    // An order with no SHIPPING_ORDER_ID is created; one that has an id is edited.
                    if (shippingOrderEditDTO.SHIPPING_ORDER_ID.IsNullOrEmpty())
                    {
                        shippingOrderSrv.CreateOrder(shippingOrderEditDTO);
                    }
                    else
                    {
                        shippingOrderSrv.EditOrder(shippingOrderEditDTO);
                    }
                    resultList.Add(new SyncResult() { IS_OK = "Y", ShippingOrderId = shippingOrderEditDTO.SHIPPING_ORDER_ID });
                }
                catch (Exception ex)
                {
                    isError = true;
                    // Falls back to the external order id for the message when the order has no
                    // internal id yet, as with a failed create.
                    var shippingOrderId = shippingOrderEditDTO.SHIPPING_ORDER_ID ?? shippingOrderEditDTO.EXTERNAL_ORDER_ID;
                    var msg = C.R("订单") + shippingOrderId + C.R("保存失败:") + ex.Message;
                    resultList.Add(new SyncResult() { IS_OK = "N", DATA_ID = shippingOrderEditDTO.EXTERNAL_ORDER_ID, ShippingOrderId = shippingOrderEditDTO.SHIPPING_ORDER_ID, ERROR_MSG = msg });
                    LogEx.LogError(msg);
                }
            }
            // Commits unless "Y" was asked for and some order failed. For example, with "Y" and
            // one failure nothing is committed here, while with "N" or null the orders that
            // succeeded are committed.
            if ((IsAllSucceedCommit != "Y") || (IsAllSucceedCommit == "Y" && !isError))//没有任何异常就提交
            {
                AppServiceCommon.Commit(this);
            }
            return resultList;
        }
        private void SetDefaultValue(List<ShippingOrderEditDTO> shippingOrderEditDTOList)
        {
            // Every order's status is set to "10" and ORDER_FROM_SC is set to "FromEdi" when
            // empty; detail lines with ORDER_QTY of zero or less are removed.
            shippingOrderEditDTOList.ForEach(orderEditDTO =>
            {
                if (orderEditDTO.ORDER_FROM_SC.IsNullOrEmpty())
                {
                    orderEditDTO.ORDER_FROM_SC = "FromEdi";
                }
                //默认新建
                orderEditDTO.ORDER_STATUS_SC = "10";
                if (!orderEditDTO.ShippingOrderDetailList.IsEmpty())
                {
                    orderEditDTO.ShippingOrderDetailList.RemoveAll(x => x.ORDER_QTY <= 0);
                }
            });
        }

        /// <summary>
        /// Chooses the ConvertValue branch for later BatchSaveShippingOrder calls on this instance.
        /// </summary>
        public void SetIsConvertValue(bool isConvertValue)
        {
            _isConvertValue = isConvertValue;
        }

        private void ConvertValue(List<ShippingOrderEditDTO> shippingOrderEditDTOList)
        {
            if (_isConvertValue) { 
            shippingOrderEditDTOList.ForEach(n =>
            {
                n = n.ToConvertValue<ShippingOrderEditDTO>();
            });
           }else { 
            // Loads, in one query, the ShippingOrderType codes whose code or Chinese or English
            // description equals any incoming order type.
            var orderTypes = shippingOrderEditDTOList.Select(n => n.ORDER_TYPE_SC).Distinct().ToList();

            var dicOrderTypes = _repo.GetQueryableByQuery<sys_code_detail>(n => n.SYS_CODE_TYPE == "ShippingOrderType" && (orderTypes.Contains(n.SYS_CODE) || orderTypes.Contains(n.SYS_CODE_DESCR_CH) || orderTypes.Contains(n.SYS_CODE_DESCR_EN)), false).ToList();

            shippingOrderEditDTOList.ForEach(item =>
            {
                //识别code,识别中文，识别英文进行code值的转换
                var item1 = dicOrderTypes.FirstOrDefault(n => n.SYS_CODE == item.ORDER_TYPE_SC) ??
                            dicOrderTypes.FirstOrDefault(n => n.SYS_CODE_DESCR_CH == item.ORDER_TYPE_SC) ??
                            dicOrderTypes.FirstOrDefault(n => n.SYS_CODE_DESCR_EN == item.ORDER_TYPE_SC);
                if (item1 != null)
                {
                    item.ORDER_TYPE_SC = item1.SYS_CODE;
                }
            });
            }
        }
        #endregion

        #region 移库后处理  With ZL-010_02
        /// <summary>
        /// 移库后处理  With ZL-010_02
        /// </summary>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void InvMoveConfirmAfterProcess(InvMovePickDetailQueryDTO pick)
        {
            // Locked on the location, so follow-up calls for the same location run one at a time.
            QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("InvMoveConfirmAfterProcess", pick.LOC, null, QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                quantumLockManager.Lock();
                var locationRelatedData = _unity.Resolve<LocationRelatedData>();
                locationRelatedData.Register(pick.LOC);
                var loc = locationRelatedData.GetLocation();
                // Acts only when the move is Confirmed, the location's usage is CollectLoc, and no
                // inventory row there has a positive quantity; otherwise nothing is changed or
                // committed.
                if (pick.MOVE_STATUS_SC.Equals(InvMoveStatus.Confirmed.ToString()) && loc.LOC_USAGE_SC.Equals("CollectLoc")
                    && !_repo.GetQueryableByQuery<vinventory>(x => x.LOC == pick.LOC && x.INV_QTY > 0, false).Any())
                {
                    // Sets every location_converge row whose LOC_CONVERGE equals the location to
                    // Free.
                    UnitOfWorkWrap.BatchUpdate<location_converge>(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                    {
                        Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                        {
                            new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LOC_CONVERGE",Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EQ,pick.LOC),
                        }
                    }, x => new location_converge() { LOC_CONVERGE_STATUS = LocConvergeStatus.Free });
                    AppServiceCommon.Commit(this);
                }
            }
            finally
            {
                (quantumLockManager as IDisposable).Dispose();
            }
        }

        #endregion
        #region  TMS线路设备任务生成 With ZL_008
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void CreateShippingOrderDeviceTask(DeviceTaskDTO task, List<DeviceTaskDetailDTO> taskDetails, string flagField)
        {
            // The order field can hold several ids separated by commas. For example, "SO1,,SO2"
            // gives two lock keys, SO1 and SO2, with the empty piece dropped.
            List<string> _lockKeys = task.ORDER_ID.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("CreateShippingOrderDeviceTask", null, null, QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                foreach (var item in _lockKeys)
                {
                    // Each order is locked with the RetyThreeTimes condition, unlike the NoWait
                    // locks used elsewhere in this class.
                    quantumLockManager.Init(item, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    quantumLockManager.Lock();
                }
                _unity.Resolve<DeviceTaskAppService>().CreateUdfDeviceTask(task, taskDetails, false);
                // Writes "Y" into the field named by flagField on each order's UDF row, marking
                // that the device task was created.
                var orders = _repo.GetByIDs<shipping_udf>(x => x.SHIPPING_ORDER_ID, _lockKeys, false);
                foreach (var item in orders)
                {
                    CommonMethod.SetValue(item, flagField, "Y");
                }
                // The async event-log send is passed to the commit helper rather than called
                // before the commit.
                AppServiceCommon.Commit(this, () =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(this.Unity), taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                    });
                });
            }
            finally
            {
                (quantumLockManager as IDisposable).Dispose();
            }
        }
        #endregion



        #region 并托任务状态反馈业务处理流程
       
        /// <summary>
        /// 并托任务状态反馈业务处理,enevt_type=ZL_AGV999 ,event_id=alarm_id
        /// </summary>
        /// <param name="taskId"></param>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void MergeLpnTaskFeedback(string taskId)
        {
            QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("MergeLpnTaskFeedback", taskId, null, QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                quantumLockManager.Lock();
                // The feedback process is initialised with the task id under the lock; its changes
                // are committed once Execute returns.
                var srv = _unity.Resolve<MergeLpnTaskFeedbackProcess>();
                srv.Init(taskId);
                srv.Execute();
                AppServiceCommon.Commit(this);
            }
            finally
            {
                (quantumLockManager as IDisposable).Dispose();
            }
        }
        #endregion

        #region 按货移动 无需区分计划方法和执行方法 with SF_INV_008_02
        /// <summary>
        /// 按货移动 无需区分计划方法和执行方法 with SF_INV_008_02
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="fromInv"></param>
        /// <param name="toInv"></param>
        /// <param name="qty"></param>
        /// <param name="udf"></param>
        /// <param name="options">移动方式</param>
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void MoveBySku(string ownerid, string skuid, SCM.WMS7.DTO.Api.InvKey fromInv, InvKey toInv, decimal qty, SCM.WMS7.DTO.Api.UDFSettingDTO udf, InvMoveOptions options)
        {
            // Runs without a lock or a commit of its own; the inventory move service does the
            // work.
            var migrationAppService = _unity.Resolve<InvMoveAppService>();
            var preSv = _unity.Resolve<MoveBySkuGenerateDataAndPreProcess>();
            var additionalSv = _unity.Resolve<MoveBySkuAdditionalProcess>();
            // The pre-process gets the full move description; the additional process gets the
            // source side and quantity only.
            preSv.Init(ownerid, skuid, fromInv, toInv, qty, options);
            additionalSv.Init(ownerid, skuid, fromInv, qty);
            migrationAppService.SetPreProcess(preSv);
            migrationAppService.SetAdditionalProcess(additionalSv);
            // The inventory provider comes from the pre-process, so Init must run on it before
            // this call.
            migrationAppService.SetBuildInventoryProcess(preSv.GenerateAssignInvProvide());
            migrationAppService.CreatedInvMoveByInvs(ownerid, fromInv, toInv, qty, udf, options);
        }
        #endregion


        #region  发货备货设备任务 With DT_SOLNORENEXPAND_0020
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void LaunchShippingOrderStockupDeviceTask(DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            // The incoming operation is overwritten, so this endpoint always launches a Stockup
            // task.
            deviceInteractiveTaskRequest.Operation = "Stockup";
            // A single lock name with no key, so stockup launches in the warehouse run one at a
            // time.
            QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("StockupTaskDeviceTask", null, null, QuantumLockManagerProxy.LockCondition.NoWait);
            try
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                quantumLockManager.Lock();
                var deviceTaskService = _unity.Resolve<DeviceTaskService>();
                var unitWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                // Restricts launching to one piece of equipment only when the request gives an
                // equipment code.
                if (!string.IsNullOrEmpty(deviceInteractiveTaskRequest.Options?.EquipmentCode))
                {
                    deviceTaskService.SetEquipmentsFilter(a => a.EQUIPMENT_CODE == deviceInteractiveTaskRequest.Options.EquipmentCode);
                }
                deviceTaskService.SetCanMergeProcess(new StockupDeviceTaskIsCanMergeProcess());
                deviceTaskService.LaunchDeviceTask(Module.Stockup, deviceInteractiveTaskRequest);
                // Commits directly, and the messages are queued only after the commit has returned
                // without an error.
                unitWrap.Commit();
                SendMessage();
            }
            finally
            {
                (quantumLockManager as IDisposable).Dispose();
            }
        }
        #endregion
        #region  出库单备货分配前置检测 With DT_SOLNORENEXPAND_0020
        [DynamicWebApi(IsDynamicWebApi = true)]
        public void OrderStockupCheck(string shippingOrderId,List<string> orderTypes)
        {
            // Splits the comma-separated ids and keeps only those whose order type is in
            // orderTypes and whose IS_WAVE is "N". If any remain, the call throws and lists them.
            // For example, "A,B" where only A matches throws naming A.
            var orderIds = shippingOrderId.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            orderIds = _repo.GetQueryableByQuery<shipping_order>(x => orderIds.Contains(x.SHIPPING_ORDER_ID) && orderTypes.Contains(x.ORDER_TYPE_SC) && x.IS_WAVE == "N",false).Select(x=>x.SHIPPING_ORDER_ID).ToList();
            if (!orderIds.IsEmpty())
            {
                throw new BusinessException("出库单" + orderIds.Plain() + "不允许执行备货");
            }
        }

        #endregion
    }
}
