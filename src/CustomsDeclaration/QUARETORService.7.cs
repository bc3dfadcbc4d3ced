/*
 * Serves warehouse pick-and-distribute and sowing flows: it suggests converge locations, binds
 * pallets or pick details to a converge location, reviews shipping containers and frees their
 * holds, records sowing scans, and closes or creates abnormal work orders. Most write methods
 * follow one sequence: they take one or more named locks, setting the warehouse id before each
 * Lock call, then resolve a process from unity and Init it. They then call
 * UnitOfWorkWrap.ProhibitCommit, run the process, and finish with this.Commit. The using
 * declarations keep every lock until the method returns. The suggestion and the pre-sowing check
 * take no locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Orm;
using Quantum.Framework.Core.Extensions;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.QUARETOR;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.Validation.Customized.QUARETOR;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR.ShippingContainerService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class QUARETORService : AppServiceBase
    {
        #region 按拣提中
        #region 托盘集货位

        /// <summary>
        /// 按拣提创建集货位的时候推荐集货位
        /// </summary>
        /// <returns>item1:标签 item2:集货位List  item3:是否有已经绑定的集货位</returns>
        public object GetPickAndDistributionSuggestLocConverges(string taskId)
        {
            // Stays null when the task is neither special, small nor big; then no query runs and
            // the tuple carries a null label, an empty list and false.
            string locConvergeType = null;
            List<string> locConverges = null;
            var hasLocConverge = false;
            // Only a big task clears this flag, which skips the lookup of locations already tied
            // to the task's wave.
            var isSmallLoc = true;
            var task = unity.Resolve<SpecialTask>(); 
            task.Init(taskId);
            // The checks run in the order special, small, big, and the first match decides the
            // converge type and whether it is a small location.
            if (task.IsSpecialTask())
                locConvergeType = LocConvergeType.SpecialMergeContainer.GetDescription();
            else if (task.IsSmallTask())
                locConvergeType = LocConvergeType.MergeContainer.GetDescription();
            else if (task.IsBigTask())
            {
                locConvergeType = LocConvergeType.DJ.GetDescription();
                isSmallLoc = false;
            }
            // locConverges is still null at this point, so the block runs exactly when a converge
            // type was chosen.
            if (locConverges == null && !string.IsNullOrEmpty(locConvergeType))
            {
                //先拿与波次有关联的集货位
                if (isSmallLoc)
                {
                    // For special and small tasks, locations whose LOC_UDF2 holds this wave id are
                    // reused first, and finding any sets the third tuple item to true.
                    var waveId = task.Task.WAVE_ID;
                    locConverges = repo.GetQueryableByQuery<location_converge>(n => n.LOC_UDF1 == locConvergeType
                                                                                    && n.LOC_UDF2 == waveId).Select(n => n.LOC_CONVERGE).ToList();
                    hasLocConverge = locConverges.Count > 0;
                }
                //如果集货位为空,则拿新的集货位
                if (locConverges == null || locConverges.Count == 0)
                {
                    // Fallback when nothing is tied to the wave, and the only lookup for big
                    // tasks: active, Free locations of the same type whose LOC_UDF2 is empty. The
                    // third item stays false here.
                    locConverges = repo.GetQueryableByQuery<location_converge>(n => n.IS_ACTIVE == "Y"
                                && n.LOC_CONVERGE_STATUS == LocConvergeStatus.Free
                                && n.LOC_UDF1 == locConvergeType
                           && string.IsNullOrEmpty(n.LOC_UDF2)).Select(n => n.LOC_CONVERGE).ToList();
                }
            }

            // Example: a small task on wave W1 with two locations tagged W1 returns the
            // MergeContainer description, those two codes and true.
            return new Tuple<string, List<string>, bool>(locConvergeType, locConverges ?? new List<string>(), hasLocConverge);
        }
        #endregion
        #endregion

        #region 播种
        #region 托盘直接集货位流程

        /// <summary>
        /// 托盘绑定集货位并且完成Picked
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="shippingOrderId"></param>
        /// <param name="lpnId">集货容器</param>
        /// <param name="locConverge"></param>
        public void ContainerBindingLocConvergeAndPicked(string taskId, string shippingOrderId, string lpnId
         , string locConverge)
        {
            // Two locks are taken on the same pallet, ContainerPick and then
            // ContainerPickCompleted, both with NoWait. Both are released when the method returns.
            using var ContainerLoad = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>(
                      nameof(ContainerOperationDesc.ContainerPick),
                      lpnId,
                      null,
                      FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            // Only the ContainerPick lock gets SetRelatedCondition(true) here.
            ContainerLoad.SetRelatedCondition(true);
            ContainerLoad.SetWhId(CommonMethod.GetWhGid(unity)); ContainerLoad.Lock();

            using var lpnComplted = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>(
                 nameof(ContainerOperationDesc.ContainerPickCompleted),
                     lpnId,
                     null,
                     FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lpnComplted.SetWhId(CommonMethod.GetWhGid(unity)); lpnComplted.Lock();

            // The process receives the single order id. The work it does goes to the database at
            // the this.Commit below, after ProhibitCommit was set.
            var process = unity.Resolve<ContainerBindingLocConvergeAndPickedProcess>();
            process.Init(taskId, shippingOrderId, lpnId, locConverge);

            UnitOfWorkWrap.ProhibitCommit();
            process.Exceute();
            this.Commit();
        }

        /// <summary>
        /// pickdetail(多个订单)绑定到集货位 整托完成集货
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="shippingOrderIds"></param>
        /// <param name="lpnId"></param>
        /// <param name="locConverge"></param>
        public void PickDetailBindingLocConvergeAndContainerPicked(string taskId, List<string> shippingOrderIds, string lpnId
        , string locConverge)
        {

            // Same lock pair and commit sequence as ContainerBindingLocConvergeAndPicked. Only the
            // process type differs, and it is given a list of shipping order ids.
            using var ContainerLoad = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>(
                     nameof(ContainerOperationDesc.ContainerPick),
                     lpnId,
                     null,
                     FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            ContainerLoad.SetRelatedCondition(true);
            ContainerLoad.SetWhId(CommonMethod.GetWhGid(unity)); ContainerLoad.Lock();

            using var lpnComplted = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>(
                        nameof(ContainerOperationDesc.ContainerPickCompleted),
                            lpnId,
                            null,
                            FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            lpnComplted.SetWhId(CommonMethod.GetWhGid(unity)); lpnComplted.Lock();
            var process = unity.Resolve<PickDetailBindingLocConvergeAndContainerPickedProcess>();
            process.Init(taskId, shippingOrderIds, lpnId, locConverge);

            UnitOfWorkWrap.ProhibitCommit();
            process.Exceute();
            this.Commit();

        }
        /// <summary>
        /// 出货容器Review时候判断下该订单的波次是否已经全部集货完成
        /// </summary>
        /// <param name="shippingContainerId"></param>
        public void ContainerReviewed(string shippingContainerId)
        {
            // The lock is keyed by the shipping container id.
            using var reviewLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                       nameof(QUARETORLockDesc.ShippingContainerAllReview),
                       shippingContainerId,
                       null,
                       FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            reviewLock.SetWhId(CommonMethod.GetWhGid(unity)); reviewLock.Lock();


            var containerProcess = unity.Resolve<ShippingContainerServiceNew>();
            var lpnService = unity.Resolve<ContainerService>();
            UnitOfWorkWrap.ProhibitCommit();
            containerProcess.Init(shippingContainerId);
            // Order matters: review the container first, then empty its LPN (from Order.LPN_NO)
            // with EmptyLoadInTheWarehouse, then release the converge-location hold.
            containerProcess.Review();

            lpnService.Init(containerProcess.Order.LPN_NO);
            lpnService.EmptyLoadInTheWarehouse();
            // First() throws if the container has no details. The order id of its first detail
            // drives the release.
            ReleaseLocConvergeHoldByShippingContainerReviewed(new List<string>{shippingContainerId},
               containerProcess.Details.First().SHIPPING_ORDER_ID);
            this.Commit();
        }
        public void ContainerReviewedByOrder(string shippingOrderId)
        {
            // The lock is built without a key and re-keyed for each container inside the loop. It
            // uses RetyThreeTimes instead of NoWait.
            using var reviewLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                       nameof(QUARETORLockDesc.ShippingContainerAllReview),null,
                       null,
                       FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);

            var containerProcess = unity.Resolve<ShippingContainerServiceNew>();
            var lpnService= unity.Resolve<ContainerService>();
            reviewLock.SetWhId(CommonMethod.GetWhGid(unity));
            // Groups the order's container details by container id. For example, details on C1, C1
            // and C2 give two entries, C1 with two rows and C2 with one.
            var dict = repo.GetByQuery<shipping_container_detail>(s => s.SHIPPING_ORDER_ID == shippingOrderId)
                .GroupBy(g => g.SHIPPING_CONTAINER_ID)
                .ToDictionary(t => t.Key, v => v.ToList());

            UnitOfWorkWrap.ProhibitCommit();
            var containers=new List<string> ();
            foreach (var item in dict)
            {
                // The same lock object is re-initialised with the next container id and locked
                // before that container is touched.
                reviewLock.Init(item.Key); reviewLock.Lock();
                containerProcess.Init(item.Key);
                // Containers already reviewed are skipped and not added to containers, so only
                // those reviewed in this call have their holds released.
                if (!containerProcess.IsReviewed)
                {
                    // Passes the details already loaded in the dictionary to the process.
                    containerProcess.SetProcessData(item.Value);
                    containerProcess.Review();
                    lpnService.Init(containerProcess.Order.LPN_NO);
                    lpnService.EmptyLoadInTheWarehouse();
                    
                    containers.Add(item.Key);
                }
            }
            // Called once for the whole order, even when containers is empty because every
            // container was already reviewed.
            ReleaseLocConvergeHoldByShippingContainerReviewed(containers, shippingOrderId);
            this.Commit();
        }

        /// <summary>
        /// 原始pickdetail的toLpnId每大箱review后判断当前toLPnId下的ship_order是否都已经review
        /// 且所属波次下所有的ToLpnId均已经完成集货，如果是，则需要进行通知回簿
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void ToLpnIdReviewedByOrder(string shippingOrderId)
        {
            // Takes the TO_LPN_ID of one pick detail of the order (FirstOrDefault, no ordering)
            // and stops when GetRealString of it is blank.
            var toLpnId = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId)
                .Select(n => n.TO_LPN_ID).FirstOrDefault();
            if (string.IsNullOrEmpty(CommonMethod.GetRealString(toLpnId)))
                return;
            // The lock name is a literal string and is keyed by the to-LPN id.
            using var toLpnIdLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "释放容器集货位",
                toLpnId,
                null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            toLpnIdLock.SetWhId(CommonMethod.GetWhGid(unity));
            toLpnIdLock.Lock();

            var lpnService = unity.Resolve<ContainerService>();
            var cache = unity.Resolve<CacheShippingOrderRelatedData>();
            // Registering the order lets GetOrder supply the wave id. An unknown order passes a
            // null wave id to the check.
            cache.Register(shippingOrderId);
            UnitOfWorkWrap.ProhibitCommit();
            var b=IsToLpnIdAllReviewedInWave(cache.GetOrder()?.WAVE_ID, toLpnId);
            // When not every to-LPN in the wave is reviewed, the method returns before any
            // empty-load, release or Commit.
            if (!b)
                return;
            lpnService.Init(toLpnId);
            lpnService.EmptyLoadInTheWarehouse();
            // The container is emptied before the converge hold tied to this order and to-LPN is
            // released.
            ReleaseLocConvergeHoldByToLpnIdReviewed(shippingOrderId,toLpnId);
            this.Commit();
        }



        /// <summary>
        /// 播种扫描托盘+商品
        /// </summary>
        /// <param name="toLpnIds">播种容器</param>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId">商品Id</param>        
        /// <param name="lpnId">托盘条码</param>
        /// <param name="sowingQty">播种数量</param>
        /// <returns></returns>
        public ContainerBindingProcess ContainerBinding(List<string> toLpnIds, string shippingOrderId, string skuId, string lpnId,
                                                            decimal sowingQty, 
                                                            List<string> serialNos,
                                                            ShippingOrderOptions options,
                                                            bool isOrderRelatedWaveMustAllPicked)
        {
            // Locks the pallet for sowing and then the order for sowing, both with RetryOneTimes.
            using var containerLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>(
                     nameof(ContainerOperationDesc.ContainerSowing),
                    lpnId,
                     null,
                     FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            containerLock.SetWhId(CommonMethod.GetWhGid(unity));
            containerLock.Lock();
            using var orderlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>(
                     nameof(ContainerOperationDesc.ContainerOrderSowing),
                    shippingOrderId,
                     null,
                     FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);

            orderlock.SetWhId(CommonMethod.GetWhGid(unity));
            orderlock.Lock();
            var pickedProcess = unity.Resolve<ContainerBindingProcess>();
            var serialService = unity.Resolve<SerialServiceNew>();
            var cache = unity.Resolve<CacheShippingOrderRelatedData>();
            pickedProcess.Init(toLpnIds, shippingOrderId, skuId, lpnId, sowingQty);
            pickedProcess.SetOrderRelatedWaveMustAllPicked(isOrderRelatedWaveMustAllPicked);

            // The steps are planned before ProhibitCommit and handed to Postprocessor through the
            // Commit callback at the end.
            var steps = pickedProcess.ExplanAction(new PickingSteps());

            UnitOfWorkWrap.ProhibitCommit();

            // The serial lock is keyed by skuId, the last argument. It is created on every call
            // but locked only for a serial SKU.
            using var orderLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                      nameof(ContainerOperationDesc.SerialShipped),
                      null,
                      null,
                      FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes,
                      skuId);
            orderLock.SetWhId(CommonMethod.GetWhGid(unity));
            // Serial handling runs only when options exist and IsSerialPicked is set. The order is
            // read from the cache to initialise the serial service with owner and SKU owner.
            if (options != null && options.IsSerialPicked)
            {
                cache.Register(shippingOrderId);
                if (cache.GetOrder() != null)
                {
                    serialService.Init(cache.GetOrder().OWNER_ID, skuId, cache.GetOrder().SKU_OWNER_ID);
                    if (serialService.IsSerialSku())
                    {
                        // Checks the scanned serial numbers for the SKU, and only then takes the
                        // serial lock.
                        serialService.CheckHasSerialNo(skuId, serialNos);
     
                        orderLock.Lock();
                    }
                    else
                    {
                        // For a non-serial SKU the caller's options object is changed, so the
                        // serial block after Exceute is skipped and the caller sees the flag as
                        // false.
                        options.IsSerialPicked = false;
                    }
                }
            }
            pickedProcess.Exceute();

            if (options != null && options.IsSerialPicked)
            {
                // After sowing, serial details are built from pickedProcess.Data and the match
                // fields, history rows are written, and the inventory serials get UDF10 = "Y".
                serialService.SetValidition(unity.Resolve<InvSerialSowingCompletedValidation>());
                var details = serialService.GenerateDetails(shippingOrderId, pickedProcess.Data, serialNos, options.SerialLotMatchFields);
                serialService.SetProcessData(details);
                serialService.CreateShippingSerialDetailHistory();
                serialService.UpdateInvSerialUdf(new UDFSettingDTO { UDF10 = "Y" });
            }
            // Commit is given Postprocessor(steps) as a callback, and the executed process is
            // returned to the caller.
            this.Commit(()=>pickedProcess.Postprocessor(steps));
            return pickedProcess;
        }
        /// <summary>
        /// 播种前检查托盘
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="lpnId"></param>
        /// <param name="shippingOrderId"></param>
        /// <param name="isAllowMixTask">允许多任务并行混合播种</param>
        public void CheckLpnIdCanSowing(string taskId, string lpnId, string shippingOrderId, bool isAllowMixTask)
        {
             // Every check here reports failure by throwing. A normal return means the pallet may
             // be used for sowing.
             var customizedContainerService = unity.Resolve<CustomizedContainerService>();
            var container = unity.Resolve<TaskOrderShippingContainerService>();
            container.Init(taskId, shippingOrderId, lpnId , isAllowMixTask);
            customizedContainerService.Init(lpnId);
            customizedContainerService.IncludePicked(isAllowMixTask);
            customizedContainerService.CheckCanPick();
            // A pallet that is already picking for this same task passes without the order or
            // empty-load checks.
            if (customizedContainerService.IsPickingForTask(taskId))
                return;
            // With an order container, it must exist, match and be pickable. Without one, the
            // pallet must pass CheckEmptyLoadInTheWarehouse.
            if (container.Order != null)
            {
                container.CheckExist();
                container.CheckMatch();
                container.CheckCanPick();
            }
            else
            {
                customizedContainerService.CheckEmptyLoadInTheWarehouse();
            }
        }
        
        #endregion

        /// <summary>
        /// 完成播种-自动播种完成
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="shippingOrderId"></param>
        public void LpnSowingCompleted(string lpnId, string shippingOrderId)
        {
            // Same pallet and order lock pair as ContainerBinding, but here the pallet lock also
            // sets SetRelatedCondition(true).
            using var containerLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>(
                 nameof(ContainerOperationDesc.ContainerSowing),
                lpnId,
                 null,
                 FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            containerLock.SetWhId(CommonMethod.GetWhGid(unity));
            containerLock.SetRelatedCondition(true);
            containerLock.Lock();

            using var orderlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<ContainerOperationDesc>(
                            nameof(ContainerOperationDesc.ContainerOrderSowing),
                           shippingOrderId,
                            null,
                            FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            orderlock.SetWhId(CommonMethod.GetWhGid(unity));
            orderlock.Lock();

            var process = unity.Resolve<LpnSowingCompletedProcess>();
            process.Init(shippingOrderId, lpnId);

            UnitOfWorkWrap.ProhibitCommit();
            process.Exceute();

            this.Commit();
        }
        #endregion

        public void UpdateAbnormalWorkOrder(string abnormalOrderId, string processDesc,string processBy)
        {
            // The lock is keyed by the abnormal order id and named after the CloseCase operation.
            using var reviewLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(nameof(Operation.CloseCase),
                   abnormalOrderId,
                   null,
                   FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
            reviewLock.SetWhId(CommonMethod.GetWhGid(unity));
            reviewLock.Lock();

            var process = unity.Resolve<IAbnormalWorkOrderService>();
            UnitOfWorkWrap.ProhibitCommit();
            // The order is loaded after ProhibitCommit and validated before any status change.
            var order = process.Get(abnormalOrderId);
            CheckAbnormalWorkOrder(order);
            var dto = GenerateAbnormalWorkOrderEditDTO(order, processDesc,processBy);
            // The status value is parsed as a decimal from the AbnormalStatus.CloseCase text.
            // ResetCommit runs before this.Commit, and SendMessage runs only after the commit.
            process.UpdateStatus(dto, decimal.Parse(AbnormalStatus.CloseCase), true, Operation.CloseCase);
            UnitOfWorkWrap.ResetCommit();
            this.Commit();
            process.SendMessage();
        }
        public void CheckAbnormalWorkOrder(abnormal_work_order order)
        {
            // On a null order the message's id argument is also null, because order?. is used.
            if (order == null)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ABNORMAL_WORK_ORDER_ID"), order?.ABNORMAL_WORK_ORDER_ID));
            // Only orders in the New status may be closed. Any other status throws with the order
            // id.
            if (order.ABNORMAL_STATUS_SC != AbnormalStatus.New)
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("{0}[{1}]不是开放状态,不能提交处理"), C.R("ABNORMAL_WORK_ORDER_ID"), order.ABNORMAL_WORK_ORDER_ID));
        }
        public List<SyncResult> CreateAbnormalWorkOrder(List<CreateAbnormalWorkOrderDTO> abnormalOrders)
        {
            // The warehouse config is read once. Its WH_GID prefixes file names and its CONTACT
            // fills blank detail object names.
            var whConfig = unity.Resolve<WHConfigQueryDTO>();
            var whConfigConfig = CommonMethod.GetWHConfigByWHGID(whConfig.WH_GID);
            var service = unity.Resolve<IAbnormalWorkOrderService>();
            var list = new List<SyncResult>();
            foreach (var item in abnormalOrders)
            {
                try
                {
                    // The lock is keyed by the source order id and taken inside try, so a lock or
                    // create failure is recorded for that item and the loop moves on.
                    using var reviewLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "Create",
                item.abnormalOrder.SOURCE_ORDER_ID,
                null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    reviewLock.SetWhId(CommonMethod.GetWhGid(unity));
                    reviewLock.Lock();
                    UnitOfWorkWrap.ProhibitCommit();

                    
                    var id = service.Create(item.abnormalOrder);
                    // File keys combine warehouse and new id. For example, WH_GID W1 and id A9
                    // give "W1.A9", and its second detail line gives "W1.A9-2".
                    SaveFile($"{whConfig.WH_GID}.{id}", id, item.abnormalOrder.FILE);
                    if (item.abnormalOrderDetail != null && item.abnormalOrderDetail.Count > 0)
                    {
                        var index = 1;
                        foreach (var detail in item.abnormalOrderDetail)
                        {
                            detail.ABNORMAL_WORK_ORDER_ID = id;
                            // Line ids are reassigned from 1 in list order, replacing any incoming
                            // values.
                            detail.LINE_ID = index++;
                            // A blank object name falls back to the warehouse contact.
                            detail.ABNORMAL_OBJECT_NAME = string.IsNullOrEmpty(detail.ABNORMAL_OBJECT_NAME) ? whConfigConfig.CONTACT : detail.ABNORMAL_OBJECT_NAME;
                            service.CreateDetail(detail);
                            SaveFile($"{whConfig.WH_GID}.{id}-{int.Parse(detail.LINE_ID.ToString())}", id, detail.FILE);
                        }
                    }
                    // Each item commits on its own, so earlier items stay committed if a later one
                    // fails.
                    UnitOfWorkWrap.ResetCommit();
                    this.Commit();
                    list.Add(new SyncResult() { IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // On failure the unit of work is reset and the item is marked N with the
                    // exception message. The result list matches the input in length and order.
                    UnitOfWorkWrap.Reset();
                    list.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            // Messages are sent once after the loop, whatever the per-item outcomes.
            service.SendMessage();
            return list;
        }
    }
}
