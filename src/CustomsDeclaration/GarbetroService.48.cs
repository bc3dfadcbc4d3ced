using SCM.WMS7.DTO.Other;
using FunctionStatusProxyService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWork;
using Quantum.Framework;
using Quantum.Framework.Log;
using Quantum.Framework.Message;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.RoleManage;
using SCM.WMS7.DTO.BackgroundService;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Travel;
using SCM.WMS7.DTO.UploadData;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.ModelDto.Dto;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.LoginUtil;
using SCM.WMS7.Service.Common.MessageManage;
using SCM.WMS7.Service.Common.MessageManage.Queue;
using SCM.WMS7.Service.Common.MessageManage.SendMessage;
using SCM.WMS7.Service.Common.MessageManage.Sender;
using SCM.WMS7.Service.Common.MessageManage.Sender.DefaultSender;
using SCM.WMS7.Service.Common.MessageManage.Template;
using SCM.WMS7.Service.Common.QueryBuild;
using SCM.WMS7.Service.Common.SnNumberGenerator;
using SCM.WMS7.Service.Common.Transaction;
using SCM.WMS7.Service.IService;
using SCM.WMS7.WorkflowEngine;
using SclConvertValue.Service;
using SclConvertValue.Service.Extend;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 拣配快捷作业：接驳称重拣货作业

        public List<string> GetUnCompletedFlagLocConverges()
        {
            return _repo.GetQueryableByQuery<shipping_container>(n => !string.IsNullOrEmpty(n.LOC_CONVERGE_TASK_ID) && n.SCONTAINER_UDF7 == null, false).Select(n => n.LOC_CONVERGE)
                .RemoveNull().Distinct().ToList();
        }
        public List<shipping_container> GetShippingContainers(string locConverge)
        {
            var statuss = new int?[] { SCM.WMS7.DTO.Enum.ShippingContainerStatus.PartPick, SCM.WMS7.DTO.Enum.ShippingContainerStatus.Pick };

            return _repo.GetQueryableByQuery<shipping_container>(n => n.LOC_CONVERGE == locConverge && statuss.Contains(n.STATUS), false)
                .ToList();
        }
        public shipping_container GetFirstShippingContainer(string locConverge)
        {
            var statuss = new int?[] { SCM.WMS7.DTO.Enum.ShippingContainerStatus.PartPick, SCM.WMS7.DTO.Enum.ShippingContainerStatus.Pick };

            return _repo.GetQueryableByQuery<shipping_container>(n => n.LOC_CONVERGE == locConverge && statuss.Contains(n.STATUS), false)
                .FirstOrDefault();
        }

        /// <summary>
        /// Grouping, filter and batch size are fixed by the first call while pickGroupFunc is null;
        /// later calls reuse them even if they pass a different pickGroup.
        /// </summary>
        public void SetFilterPickDetails(List<WavePickTaskEditDTO> tasks, QueryModel query, string pickGroup, int execCount)
        {
            if (string.IsNullOrEmpty(pickGroup))
            {
                pickGroup = "GUID";
            }
            if (pickGroupFunc == null)
            {
                this.pickGroup = pickGroup;
                this.filterQuery = new QueryModel { Items = query.Items };
                this.batchCount = execCount;

                var exp = new DefaultLambdaExpression<wave_pick_task_detail>();
                exp.Append(pickGroup);
                pickGroupFunc = exp.GetExpression<string>().Compile();
            }

            // This adds to the caller's query.Items, so skipped groups stay excluded from every
            // later batch built from the same query.
            if (skipPickGroupIds.Count > 0)
            {
                query.Items.Add(new ConditionItem { Field = this.pickGroup, Method = QueryMethod.NotIn, Value = skipPickGroupIds });
            }
            // pickGroupFunc is a compiled delegate, so OrderBy binds to LINQ-to-objects: every row
            // matching the status and query filter is loaded, then sorted and cut to execCount in
            // memory.
            var all = _repo.GetQueryableByQuery<wave_pick_task_detail>(q => q.PICK_STATUS < OrderStatus.Picked, false).Where(query).OrderBy(pickGroupFunc)
                .ThenBy(n => n.ORDER_LINE_ID)
                .Take(execCount).ToList();
            // A short batch means no rows remain beyond this one, so no further batch is needed.
            isGetAll = all.Count < execCount;
            allTaskDetails = all.GroupBy(pickGroupFunc).ToDictionary(n => n.Key, n => n.ToList());
            // The stack hands groups out in reverse of the dictionary's key order.
            pickGroupKeys = new Stack<string>(allTaskDetails.Keys);
            CacheData(all);

            // When this batch is empty or no tasks are given, allTaskMap keeps whatever an earlier
            // call set.
            if (all.Count > 0 && tasks != null && tasks.Count > 0)
            {
                allTaskMap = tasks.ToDictionary(n => n.TASK_ID, n => n);
            }
        }

        void CacheData(List<wave_pick_task_detail> all)
        {
            if (all.Count == 0)
            {
                return;
            }
            var skus = all.Select(n => n.SKU_ID).Distinct().ToArray();
            List<string> needSOids = null;
            // When grouping by order, the group keys already are the distinct shipping order ids.
            if (pickGroup == "SHIPPING_ORDER_ID")
            {
                needSOids = allTaskDetails.Keys.ToList();
            }
            else
            {
                needSOids = all.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            }
            // The owner is taken from the first row only, so SKU info is cached for that owner
            // across the whole batch.
            var ownerId = all.First().OWNER_ID;
            _cacheOwnerInfo.CacheOutboundSkuInfos(ownerId, skus);
            var cacheLocationData = _unity.Resolve<CacheLocationData>();
            cacheLocationData.Init(all.Select(n => n.PICK_LOC).Distinct().ToList());
            cacheLocationData.InitZoneByLoc();
            var cacheLot = _unity.Resolve<CacheLotData>();
            var lotIds = all.Select(n => n.LOT).Distinct().ToList();
            cacheLot.Init(lotIds);
            invLots = _repo.GetByQuery<inv_lot>(n => lotIds.Contains(n.LOT));
            dataPrepare = _unity.Resolve<OutboundDataPrepare>();
            dataPrepare.Init(needSOids, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>(),   new List<shipping_pick_detail>(), null, null,
            new List<shipping_equipment_detail>(), null, new List<shipping_order_detail>(), null);
        }

        void RemoveUnintactedTasks(List<wave_pick_task_detail> all)
        {
            if (all.Count == 0) //开始分页，没有订单不返回错误
            {
                return;
            }
            // GetField finds only public fields, so pickGroup must name a field of
            // wave_pick_task_detail.
            var field = typeof(wave_pick_task_detail).GetField(pickGroup);
            var last = all.Last();
            var firstVal = Convert.ToString(field.GetValue(all.First()));
            var lastVal = Convert.ToString(field.GetValue(last));
            // If first and last share a group value, the whole batch is one group that may run
            // past the limit, so no complete group can be kept.
            if (firstVal == lastVal)
            {
                throw new BusinessException($"执行个数[{batchCount}]少于{all.Count},请重置");
            }

            // Rows share the last row's group value only at the tail because the batch is sorted
            // by group. That group may continue past the batch limit, so the tail is dropped.
            // Example: values A, A, B, B, B keep A, A and remove all three B rows.
            var needRemoves = new List<wave_pick_task_detail> { last };
            for (var i = all.Count - 1; i >= 0; i--)
            {
                var item = all[i];
                if (item != last)
                {
                    if (Convert.ToString(field.GetValue(item)) == lastVal)
                    {
                        needRemoves.Add(item);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            all.RemoveAll(needRemoves);
        }


        /// <summary>
        /// Each call moves currPickGroupKey to the next group. Once the stack is empty it returns
        /// an empty list and leaves currPickGroupKey on the last group.
        /// </summary>
        public List<wave_pick_task_detail> GetToPickDetails()
        {
            if (pickGroupKeys.Count > 0)
            {
                currPickGroupKey = pickGroupKeys.Pop();
                return allTaskDetails[currPickGroupKey];
            }

            return new List<wave_pick_task_detail>();
        }

        /// <summary>
        /// The recorded key is excluded through the NotIn condition the next time
        /// SetFilterPickDetails runs.
        /// </summary>
        public string RecordSkipDetailId()
        {
            skipPickGroupIds.Add(currPickGroupKey);

            return currPickGroupKey;
        }

        public void OnlyDetailsPick(List<wave_pick_task_detail> taskDetails)
        {
            _canPickTaskDetails = taskDetails;
            // Cleared so inventory read for a previous group is not reused for this one.
            _invReadDatas = null;
            CheckTaskDetailsExist();

            List<string> taskIds = null;
            // In order grouping the lock keys are the task ids of the group's lines as well.
            if (pickGroup == "SHIPPING_ORDER_ID")
            {
                taskIds = CanPickTaskDetails.Select(n => n.TASK_ID).Distinct().ToList();
            }
            else
            {
                taskIds = CanPickTaskDetails.Select(n => n.TASK_ID).Distinct().ToList();
            }

            // All task locks are held together until DoOnlyPick returns and the manager is
            // disposed.
            using (var lock_manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask", currPickGroupKey, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                lock_manager.SetWhId(_unity.GetWhGid());
                foreach (var taskId in taskIds)
                {
                    lock_manager.Init(taskId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                    lock_manager.Lock();
                }
                DoOnlyPick();
            }
        }

        public void FlagOnlyPick(List<string> taskIds)
        {
            // A task counts as complete when none of its lines is outside Picked or Cancelled. A
            // task id with no lines at all also counts as complete.
            var completedStatus = new decimal?[] { OrderStatus.Picked, CommonStatus.Cancelled };
            var pendingCompleteds = _repo.GetQueryableByQuery<wave_pick_task_detail>(n => taskIds.Contains(n.TASK_ID) && !completedStatus.Contains(n.PICK_STATUS), false)
                .Select(n => n.TASK_ID).Distinct().ToList();
            // When every given task still has pending lines, nothing is written.
            if (pendingCompleteds.Count != taskIds.Count)
            {
                //修改为已拣货
                var completedPickTaskIds = taskIds.Except(pendingCompleteds).ToList();
                foreach (var task in _repo.GetByQuery<wave_pick_task>(n => completedPickTaskIds.Contains(n.TASK_ID)))
                {
                    task.WAVE_PICK_TASK_UDF9 = "Y";
                    _repo.Update(task);
                }
                _unitofWork.Commit(true);
            }
        }

        #endregion

        #region 拣配快捷作业：拣货作业

        public List<WavePickTaskEditDTO> SearchTaskDatas(QueryModel query)
        {
            // Returns null rather than an empty list, so an empty filter never loads every pick
            // task.
            if (query == null || query.Items == null || !query.Items.Any())
            {
                return null;
            }

            var data = _repo.GetQueryableByQuery<wave_pick_task>(q => true, false).Where(query).OrderBy(n => n.WAVE_ID).ToList();
            return WmsAutoMapper.Mapper.Map<List<wave_pick_task>, List<WavePickTaskEditDTO>>(data);
        }

        /// <summary>
        /// 绑定周转箱
        /// </summary>
        public void BingdingContainer()
        {
            TaskExist();
            CheckTaskByUser();
            CheckCanPickStatus();
            // An unassigned task is locked and moved from New to Provide, committed before the
            // detail and quantity checks, so it stays locked even if a later check throws.
            if (string.IsNullOrEmpty(_canPickTaskData.ASSIGN_BY))//分配后生成容器，仍然被其它用户锁定了
            {
                LockTask();
                if (_canPickTaskData.TASK_STATUS == WaveTaskStatus.New)
                {
                    _canPickTaskData.TASK_STATUS = WaveTaskStatus.Provide;
                    _unitofWork.Commit(true);
                }
            }
            CheckBindingTaskDetailsExist();
            CheckScanPickLogo();
            CheckBingdingQty();

            // NoWait means a second operator on the same task fails at once instead of queueing.
            using (var lock_manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask", _canPickTaskData.TASK_ID, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                lock_manager.SetWhId(_unity.GetWhGid());
                lock_manager.Lock();
                //拣货数量
                if (CanPickTaskDetails != null && CanPickTaskDetails.Any())
                {
                    DoOnlyPick();
                }
                // The task is reloaded and its status checked again under the lock, since it may
                // have changed between the first check and taking the lock, or during the pick.
                _repo.Reload(_canPickTaskData);
                CheckCanPickStatus();
                var pickLocs = CanBindingTaskDetails.Select(n => n.PICK_LOC).Distinct().ToList();

                //没有事务也无所谓 绑定托盘
                using (var lock_loc_manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTaskProcessLoc", lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    lock_loc_manager.SetWhId(_unity.GetWhGid());
                    foreach (var loc in pickLocs)
                    {
                        lock_loc_manager.Init(loc, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        lock_loc_manager.Lock();
                    }
                    _unity.Resolve<CacheLocationData>().Init(pickLocs);

                    freeLocIds = pickLocs;
                    ExecBingding();
                }
            }
        }
        /// <summary>
        /// 包裹绑定 允许没有周转箱
        /// </summary>
        public void LpnBingdingContainer()
        {
            TaskExist();
            // Only SimpleWave and PickTask modes may bind parcels this way.
            CheckTaskTypes(EnumExtensions.Ordinal(WavePickTaskMode.SimpleWave).ToString(),
                           EnumExtensions.Ordinal(WavePickTaskMode.PickTask).ToString());
            CheckTaskByUser();
            CheckProvideStatus();
            CheckBindingTaskDetailsExist();
            // The quantity is what is already picked on all lines, null treated as 0; nothing is
            // entered here.
            var pickQty = AllPickTaskDetails.Sum(n => n.PICKED_QTY);
            SetPickQty(pickQty ?? 0);
            using (var lock_manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTask", _canPickTaskData.TASK_ID, lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                lock_manager.SetWhId(_unity.GetWhGid());
                lock_manager.Lock();
                _repo.Reload(_canPickTaskData);
                CheckProvideStatus();
                if (string.IsNullOrEmpty(_canPickTaskData.ASSIGN_BY))
                {
                    AssignTask();
                }
                var pickLocs = CanBindingTaskDetails.Select(n => n.PICK_LOC).Distinct().ToList();
                using (var lock_loc_manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("PickTaskProcessLoc", lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    lock_loc_manager.SetWhId(_unity.GetWhGid());
                    foreach (var loc in pickLocs)
                    {
                        lock_loc_manager.Init(loc, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        lock_loc_manager.Lock();
                    }
                    _unity.Resolve<CacheLocationData>().Init(pickLocs);
                    freeLocIds = pickLocs;
                    ExecBingding();
                }
            }
        }

        /// <summary>
        /// The scanned quantity must equal the picked total of the bindable lines. Example: lines
        /// picked 3 and 2 require _pickQty 5.
        /// </summary>
        void CheckBingdingQty()
        {
            if (_pickQty != CanBindingTaskDetails.Sum(s => s.PICKED_QTY))
            {
                throw new BusinessException(C.R("拣货数量不等于可拣货数量"));
            }
        }

        List<shipping_pick_detail> GetShippingPickDetails()
        {
            List<string> pickIds = CanBindingTaskDetails.Select(s => s.PICK_ID).ToList();
            return _repo.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID), true, true).ToList();
        }
       
        #endregion

        private List<shipping_order> GetShippingOrderDatas()
        {
            List<string> orderIds = CanBindingTaskDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            return _repo.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, true).ToList();
        }

#if CANNOT_COMPILE // never called; CreateReceiptDetailLpn (saving receipt_detail_lpn slices in parallel and the PALLETIZED_QTY per line it returns) is written nowhere in the tree
        /// <summary>
        /// 批量插入收货单排板LPN记录
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="receiptDetailLpn"></param>
        /// <param name="wh"></param>
        public void BatchCreateReceiptDetailLpn( string receiptid, List<receipt_detail_lpn> receiptDetailLpn, WHConfigQueryDTO wh)
        {
            string sql;
            int divideNum = 1;
            if (receiptDetailLpn.Count>70)
            {
                divideNum = 7;
            }

            List<List<receipt_detail_lpn>> records = new List<List<receipt_detail_lpn>>();
            BatchProcess<receipt_detail_lpn> batchProcess = new BatchProcess<receipt_detail_lpn>(null, receiptDetailLpn.Count);
            batchProcess.Reset(receiptDetailLpn);
            batchProcess.DivideEqually(divideNum);
            while (!batchProcess.IsProcessEnd)
            {
                records.Add(batchProcess.GetProcessData());
            }
            using (var container = UnityTool.GetCreateChildContainer(ref wh))
            {
                IInboundSql inboundSql = SCM.WMS7.Service.ExecuteSql.SqlFactory.CreateInstance<IInboundSql>(container.WorkContext as IWmsWorkContext);

                sql = inboundSql.UpdateReceiptDetailPalletizedQtySql();
                var batchProcessData = new BatchProcess<string>(MultiTaskFactory.GetResult(records, (item, index) => {
                    return CreateReceiptDetailLpn(item, wh, UserContext.GetLoginUser(), UserContext.GetUserSessionID()).Select(res => {
                        return string.Format(sql, 30, res.Value, receiptid, res.Key);
                    });
                }), 500);
                using (var dbtran = this._unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        while (!batchProcessData.IsProcessEnd)
                        {
                            List<string> sqls = batchProcessData.GetProcessData();
                            this._repo.ExecuteSqlCommand(string.Join(";", sqls.ToArray()));
                        }

                        this._unitofWork.Commit();
                        dbtran.Commit();
                    }
                    catch (Exception ex)
                    {
                        dbtran.Rollback();
                        this._unitofWork.Reset();
                        throw new BusinessException(ex.Message);
                    }
                }
            }
        }
#endif

        private void ExecBingding()
        {
            using (var dbtran = this._unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var shippingBillDatas = CanBindingTaskDetails.GroupBy(g => (g.FCL_LOGO));
                    Dictionary<string, CustomerEditDTO> temp = shippingBillDatas.ToDictionary(k => k.Key, v => new CustomerEditDTO() { CUSTOMER_ID = v.First().CUSTOMER_ID, CUSTOMER_NAME = v.First().CUSTOMER_NAME });
                    bool locConvergeCompleted = false;
                    var containerDatas = OnlyBingdingGenerateShippingContainer(temp, ShippingContainerStatus.Pick, ref locConvergeCompleted);
                    var shippingConatinerStatus = GenerateShippingContainerStatus(containerDatas, ShippingContainerStatus.Pick, locConvergeCompleted);
                    var shippingContainerDetails = GenerateShippingContainerDetails(shippingBillDatas.ToDictionary(k => containerDatas.First(f => f.SCONTAINER_UDF10 == k.Key), v => v.Select(s => s.PICK_ID).ToList())
                        , GetShippingPickDetails(), GetShippingOrderDatas(), GetShippingOrderDetails());

                    var userId = LoginUser.UserID;
                    if (locConvergeCompleted == false)
                    {
                        foreach (var item in containerDatas)
                        {
                            SplitGridPort(item);
                            SetPickLocConverge(item, shippingContainerDetails.Where(w => w.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID).ToList(), this.CanBindingTaskDetails);
                            item.LOC_CONVERGE_STATUS =(decimal)(ShippngContainerLocConvergeStatus.WaitConvergePick.Ordinal());
                            item.SCONTAINER_UDF10 = null;
                            this.AutoFillModelData(item);
                        }
                        _repo.BatchInsert(containerDatas.ToArray());
                        _repo.BatchInsert(shippingConatinerStatus.ToArray());
                        _repo.BatchInsert(shippingContainerDetails.ToArray());
                    }
                    else
                    {
                        containerDatas.ForEach(f =>
                        {
                            f.SCONTAINER_UDF10 = null;
                            _repo.Update(f);
                        });
                        _repo.BatchInsert(shippingContainerDetails.ToArray());
                    }
                    if (_isAutoConverge && containerDatas.Any())
                    {
                        var locConvergeGroup2 = containerDatas.GroupBy(g => g.LOC_CONVERGE);
                        using (var lockObj = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FuncObjectCode.ShippingContainerLocConvergeCompleted))
                        {
                            lockObj.SetWhId(CommonMethod.GetWhGid(this._unity));
                            foreach (var locConverage in locConvergeGroup2)
                            {
                                lockObj.Init(locConverage.Key,condition:FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                                lockObj.Lock();
                            }
                            containerDatas.ForEach(f =>
                            {
                                this._containerService.SetData(f);
                                this._containerService.Converge();
                            });
                        }

                    }
                    UpdateTaskStatus();
                    if (freeLocIds != null)
                    {
                        this.ResetLocStatus(freeLocIds);
                    }
                    _unitofWork.Commit();
                    dbtran.Commit();

                }
                catch (Exception ex)
                {
                    try
                    {
                        _unitofWork.Reset();
                        dbtran.Rollback();
                    }
                    catch (Exception rex)
                    {
                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(rex.Message);
                    }
                    throw ex;
                }
            }
        }
        /// <summary>Resets the status of the pick locations the binding freed from what they now hold: Empty without stock, else InUse.</summary>
        private void ResetLocStatus(List<string> locIds)
        {
            var stockLocs = _repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => locIds.Contains(n.LOC) && n.INV_QTY > 0).Select(n => n.LOC).Distinct().ToList();
            var locService = _unity.Resolve<ILocationService>();
            foreach (var loc in locIds)
            {
                locService.SetParam(loc);
                locService.SetParam(new SCM.WMS7.DTO.Query.LocationOptions { IsLocStatusExceipion = false });
                locService.UpdateLocationStatus((stockLocs.Contains(loc) ? LocationStatus.InUse : LocationStatus.Empty).ToString());
            }
        }


        private List<shipping_order_detail> GetShippingOrderDetails()
        {
            List<string> orderIds = CanBindingTaskDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            List<decimal?> lineIds = CanBindingTaskDetails.Select(s => s.ORDER_LINE_ID).ToList();
            return _repo.GetByQuery<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID), true, true).ToList();
        }

        /// <summary>
        /// 更新收货单状态并写入日志
        /// </summary>
        /// <param name="receiptid">单据号</param>
        /// <param name="operationstatus">操作类型</param>
        /// <param name="wh"></param>
        public void UpdateReceiptStatusAsync(string receiptid, int operationstatus, WHConfigQueryDTO wh, bool IsForward = false)
        {
            this._incommonMethod.UpdateReceiptStatusAsync(receiptid, operationstatus, wh, IsForward);
        }
    }
}
