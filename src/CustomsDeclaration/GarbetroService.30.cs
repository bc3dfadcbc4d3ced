/*
 * Picks task details one pick group at a time, binds picked details into shipping containers at
 * converge grid slots, and batch-writes receipt LPN records. GetToPickDetails pops the next group
 * key into currPickGroupKey, and RecordSkipDetailId and the lock in OnlyDetailsPick both work from
 * that key. ExecBingding runs one database transaction that builds containers, their status rows
 * and detail rows from CanBindingTaskDetails. It can then converge the containers under per-grid
 * locks, updates task status, frees locations, and commits the unit of work before the
 * transaction. BatchCreateReceiptDetailLpn builds update statements in parallel parts and runs
 * them in chunks inside one transaction.
 */
using Quantum.Applications;
using Quantum.FrameWork;
using Quantum.FrameWork.Context;
using Quantum.FrameWork.Contract;
using Quantum.FrameWork.Data;
using Quantum.FrameWork.Model;
using Quantum.FrameWork.Utility;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.WebApp;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.ExceptionProcess;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log.DataPackData.Outbound;
using SCM.Contract.Message.Outbound;
using SCM.Contract.Message.ShippingPickDetail;
using SCM.Contract.WMS7.IService;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.Tenant.DTO;
using SCM.Tenant.Service.FunctionObject;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Validator;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Extends;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mapping;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Newtonsoft.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.Cache;

using System;
using System.Collections.Generic;
using Quantum.SimpleDbContext;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        #region 根据拣货组显示具有交集的容器条码
        /// <summary>
        /// 获取正在拣货的格口容器(未装箱)
        /// </summary>
        /// <returns></returns>
        public List<string> GetUnCompletedFlagLocConverges()
        {
            var uncompletedStatus = new int?[] { (int)ShippingContainerStatus.PartPick, (int)ShippingContainerStatus.Pick };
            // Selects the distinct, non-null grid codes of containers that have a converge task ID
            // and whose SCONTAINER_UDF7 is still null.
            return (from n in this._repo.GetQueryableByQuery<shipping_container>(n => !String.IsNullOrEmpty(n.LOC_CONVERGE_TASK_ID) && n.SCONTAINER_UDF7 == null)
                    select n.LOC_CONVERGE).RemoveNull().Distinct().ToList();
        }

        public List<shipping_container> GetShippingContainers(string locConverge)
        {
            int?[] status = new int?[] { (int)ShippingContainerStatus.PartPick, (int)ShippingContainerStatus.Pick };
            // The status array becomes an IN filter, so only containers at this grid in PartPick
            // or Pick status are loaded.
            List<shipping_container> list = this._repo.GetQueryableByQuery<shipping_container>(n => n.LOC_CONVERGE == locConverge && status.Contains(n.STATUS)).ToList();
            return list;
        }
        /// <summary>
        /// 获取该格子中的一个容器条码
        /// </summary>
        /// <param name="locConverge"></param>
        /// <returns></returns>

        public shipping_container GetFirstShippingContainer(string locConverge)
        {
            int?[] status = new int?[] { (int)ShippingContainerStatus.PartPick, (int)ShippingContainerStatus.Pick };
            // Returns null when no container at the grid is in PartPick or Pick status. With no
            // ordering, which matching container comes back is not fixed.
            return _repo.GetQueryableByQuery<shipping_container>(n => n.LOC_CONVERGE == locConverge && status.Contains(n.STATUS)).FirstOrDefault();
        }

        #endregion
        #region 根据拣货组进行拣货
        /// <summary>
        /// 去掉未执行完的任务
        /// </summary>
        /// <param name="all"></param>
        private void RemoveUnintactedTasks(List<wave_pick_task_detail> all)
        {
            // An empty batch is left as it is, since there is neither a first nor a last item to
            // compare.
            if (all.Count == 0)
            {
                return;
            }
            // pickGroup must name a public field of wave_pick_task_detail. If it does not,
            // GetField returns null and the GetValue calls below throw.
            var field = typeof(wave_pick_task_detail).GetField(this.pickGroup);
            wave_pick_task_detail last = all.Last();
            // Convert.ToString turns a null key into an empty string, so null keys still compare
            // as equal.
            string key = Convert.ToString(field.GetValue(all.First()));
            string lastKey = Convert.ToString(field.GetValue(last));
            // If the first and last details share a key, the whole batch is one group, and
            // trimming its tail would remove everything. It throws instead, telling the user the
            // batch count is smaller than the group. Example: batchCount 10 with ten details of
            // one order ends here.
            if (key==lastKey)
            {
                throw new BusinessException($"执行个数[{this.batchCount}]少于{all.Count},请重置");
            }
            List<wave_pick_task_detail> subLastItems = new List<wave_pick_task_detail>() { last };
            // Walks backward from the end, gathering the trailing run of details whose key matches
            // the last one, and stops at the first different key. Example: keys A,A,B,B,B remove
            // the three B details and leave A,A. This assumes the list is ordered so that each
            // group is contiguous.
            for (int i = all.Count-1; i >=0; i--)
            {
                wave_pick_task_detail item = all[i];
                // The last item is already in subLastItems, so it is skipped here rather than
                // added twice.
                if (item == last)
                {
                    continue;
                }
                if (Convert.ToString(field.GetValue(item)) != lastKey)
                {
                    break;
                }
                subLastItems.Add(item);
            }
            all.RemoveAll(subLastItems);
        }

        /// <summary>
        /// 获取拣货任务明细
        /// </summary>
        /// <returns></returns>

        public List<wave_pick_task_detail> GetToPickDetails()
        {
            // pickGroupKeys is a stack, so the last group pushed comes out first. The popped key
            // stays in currPickGroupKey for skip recording and locking.
            if (pickGroupKeys.Count>0)
            {
                currPickGroupKey = pickGroupKeys.Pop();
                return allTaskDetails[currPickGroupKey];
            }
            else
            {
                // An empty list tells the caller there are no groups left.
                return new List<wave_pick_task_detail>();
            }
            
        }

        /// <summary>
        /// 记录前端跳过拣货的细单主ID
        /// </summary>
        /// <returns></returns>

        public string RecordSkipDetailId()
        {
            // Records whichever group GetToPickDetails handed out most recently. A call made
            // before any pop records the key's current value.
            skipPickGroupIds.Add(currPickGroupKey);
            return currPickGroupKey;
        }

        /// <summary>
        /// 只执行明细拣货
        /// </summary>
        /// <param name="taskDetails"></param>
        public void OnlyDetailsPick(List<wave_pick_task_detail> taskDetails)
        {
            //加载拣货数据
            _canPickTaskDetails = taskDetails;
           
            // Clears inventory data held from an earlier call so it is not carried into this
            // batch.
            _invReadDatas = null;
            CheckTaskDetailsExist();
            List<string> pickTaskIds = null;
            if (pickGroup == nameof(wave_pick_task_detail.SHIPPING_ORDER_ID))
            {
                pickTaskIds = this.CanPickTaskDetails.Select(n => n.TASK_ID).Distinct().ToList();
            }
            else
            {
                pickTaskIds = this.CanPickTaskDetails.Select(n => n.TASK_ID).Distinct().ToList();
            }
            // The lock is created for the current group key. Each distinct task ID is then
            // initialised and locked in turn, and DoOnlyPick runs only while all of them are held
            // inside the using block.
            using (var lockObj = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FuncObjectCode.PickTask, currPickGroupKey,null,FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                // The warehouse ID is set before any Init or Lock call, so every task lock is
                // scoped to this warehouse.
                lockObj.SetWhId(CommonMethod.GetWhGid(this._unity));
                foreach (var pickTaskId in pickTaskIds)
                {
                    lockObj.Init(pickTaskId);
                    lockObj.Lock();
                }
                //执行拣货
                DoOnlyPick();

            }

        }

        #endregion

        #region 仅拣货明细标记已仅拣货
        public void FlagOnlyPick(List<string> taskIds)
        {
            // Picked and Cancelled count as finished detail states.
            System.Nullable<decimal>[] completedStatus = new  System.Nullable<decimal>[] {(decimal)OrderStatus.Picked, (decimal)CommonStatus.Cancelled};
            // Although the variable is named for completed tasks, it collects IDs of tasks that
            // still have at least one detail not picked or cancelled.
            List<string> completedPickTaskIds = _repo.GetQueryableByQuery<wave_pick_task_detail>(n => taskIds.Contains(n.TASK_ID) && !completedStatus.Contains(n.PICK_STATUS)).Select(n => n.TASK_ID).Distinct().ToList();
            // Equal counts mean every task still has open work, so nothing is flagged.
            if (completedPickTaskIds.Count != taskIds.Count)
            {
                // These are the tasks with no open details, including tasks with no details at
                // all. Example: T1, T2 and T3 where only T2 has an open detail flags T1 and T3.
                var completedPickTaskIds2 = taskIds.Except(completedPickTaskIds).ToList();
                foreach (var taskData in this._repo.GetByQuery<wave_pick_task>(n =>completedPickTaskIds2.Contains(n.TASK_ID), true, false))
                {
                    taskData.WAVE_PICK_TASK_UDF9 = "Y";
                    this._repo.Update(taskData);
                }
                // One commit covers all the flag updates.
                _unitofWork.Commit();
            }
        }


        #endregion

        #region 搜索拣货任务
        /// <summary>
        /// 搜索拣货任务
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>

        public List<WavePickTaskEditDTO> SearchTaskDatas(QueryModel query)
        {
            // Returns null rather than an empty list when no criteria are given, so an unfiltered
            // search of every task is never run.
            if (query == null || query.Items == null || !query.Items.Any())
            {
                return null;
            }
            // The dynamic search applies the query items as filters, and the results are ordered
            // by wave before being mapped to DTOs.
            var taskds = this._repo.GetQueryableByQuery<wave_pick_task>(q => true, false).Where(query, "")
                .OrderBy(n => n.WAVE_ID).ToList();
            return WmsAutoMapper.Mapper.Map<List<wave_pick_task>, List<WavePickTaskEditDTO>>(taskds);
        }
        #endregion
        private void CheckBingdingQty()
        {
            // The quantity entered must equal the total PICKED_QTY of the bindable details. Any
            // difference aborts the bind before the transaction starts.
            if (_pickQty != CanBindingTaskDetails.Sum(s => s.PICKED_QTY))
            {
                throw new BusinessException(C.R("拣货数量不等于可拣货数量"));
            }
        }




        private List<shipping_pick_detail> GetShippingPickDetails()
        {
            // Pick IDs are not deduplicated, but Contains still matches each pick record only
            // once.
            List<string> pickIds = CanBindingTaskDetails.Select(s => s.PICK_ID).ToList();
            return _repo.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID), true, true).ToList();
        }

        private List<shipping_order_detail> GetShippingOrderDetails()
        {
            // Loads the lines of the orders behind the bindable details, filtered by order ID and
            // line ID.
            List<string> orderIds = CanBindingTaskDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            List<decimal?> lineIds = CanBindingTaskDetails.Select(s => s.ORDER_LINE_ID).ToList();
            return _repo.GetByQuery<shipping_order_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID), true, true).ToList();
        }
        private List<shipping_order> GetShippingOrderDatas()
        {
            List<string> orderIds = CanBindingTaskDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            return _repo.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, true).ToList();
        }
        private void ExecBingding()
        {
            using (var dbtran = this._unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Each FCL_LOGO value becomes one container, taking its customer from the
                    // first detail in its group. A null FCL_LOGO would make ToDictionary throw.
                    var shippingBillDatas = CanBindingTaskDetails.GroupBy(g => (g.FCL_LOGO));
                    Dictionary<string, CustomerEditDTO> temp = shippingBillDatas.ToDictionary(k => k.Key, v => new CustomerEditDTO() { CUSTOMER_ID = v.First().CUSTOMER_ID, CUSTOMER_NAME = v.First().CUSTOMER_NAME });
                    bool locConvergeCompleted = false;
                    // The ref flag is set by the generator and decides below whether containers
                    // are inserted or updated.
                    var containerDatas = OnlyBingdingGenerateShippingContainer(temp, ShippingContainerStatus.Pick, ref locConvergeCompleted);
                    var shippingConatinerStatus = GenerateShippingContainerStatus(containerDatas, ShippingContainerStatus.Pick, locConvergeCompleted);
                    // SCONTAINER_UDF10 temporarily carries each container's FCL_LOGO so details
                    // can be matched back to it. First throws if a group has no container with
                    // that key.
                    var shippingContainerDetails = GenerateShippingContainerDetails(shippingBillDatas.ToDictionary(k => containerDatas.First(f => f.SCONTAINER_UDF10 == k.Key), v => v.Select(s => s.PICK_ID).ToList())
                        , GetShippingPickDetails(), GetShippingOrderDatas(), GetShippingOrderDetails());
                    
                    var userId = LoginUser.UserID;
                    // When the grid is not yet completed, new containers are split to a grid port
                    // and given a converge location. They are marked as waiting for converge pick,
                    // and are inserted along with their status and detail rows.
                    if (locConvergeCompleted == false)
                    {
                        foreach (var item in containerDatas)
                        {
                            SplitGridPort(item);
                            SetPickLocConverge(item, shippingContainerDetails.Where(w => w.SHIPPING_CONTAINER_ID == item.SHIPPING_CONTAINER_ID).ToList(), this.CanBindingTaskDetails);
                            item.LOC_CONVERGE_STATUS =(decimal)(ShippngContainerLocConvergeStatus.WaitConvergePick.Ordinal());
                            // The temporary FCL_LOGO key is cleared so it is not saved.
                            item.SCONTAINER_UDF10 = null;
                            this.AutoFillModelData(item);
                        }
                        _repo.BatchInsert(containerDatas.ToArray());
                        _repo.BatchInsert(shippingConatinerStatus.ToArray());
                        _repo.BatchInsert(shippingContainerDetails.ToArray());
                    }
                    else
                    {
                        // When the grid is already completed, the existing containers are updated
                        // and only their new detail rows are inserted.
                        containerDatas.ForEach(f =>
                        {
                            f.SCONTAINER_UDF10 = null;
                            _repo.Update(f);
                        });
                        _repo.BatchInsert(shippingContainerDetails.ToArray());
                    }
                    // Auto-converge locks every distinct grid of the new containers, retrying up
                    // to three times, before any container is converged.
                    if (_isAutoConverge && containerDatas.Any())
                    {
                        var locConvergeGroup2 = containerDatas.GroupBy(g => g.LOC_CONVERGE);
                        using (var lockObj = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(FuncObjectCode.ShippingContainerLocConvergeCompleted))
                        {
                            lockObj.SetWhId(CommonMethod.GetWhGid(this._unity));
                            foreach (var locConverage in locConvergeGroup2)
                            {
                                lockObj.Init(locConverage.Key,timeout:FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                                lockObj.Lock();
                            }
                            // Each container is loaded into the container service and converged
                            // while all grid locks are held.
                            containerDatas.ForEach(f =>
                            {
                                this._containerService.SetData(f);
                                this._containerService.Converge();
                            });
                        }
                        
                    }
                    // Task status and freed locations are updated inside the same transaction as
                    // the container writes.
                    UpdateTaskStatus();
                    if (freeLocIds != null)
                    {
                        this.ResetLocStatus(freeLocIds);
                    }
                    // The unit of work is committed before the database transaction, so its
                    // pending changes are part of what the transaction commits.
                    _unitofWork.Commit();
                    dbtran.Commit();

                }
                catch (Exception ex)
                {
                    // Reset and rollback failures are only logged at debug level, so the original
                    // exception is the one rethrown.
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
        /// <summary>
        /// 更新收货单状态并写入日志
        /// </summary>
        /// <param name="receiptid">单据号</param>
        /// <param name="operationstatus">操作类型</param>
        /// <param name="wh"></param>
        public void UpdateReceiptStatusAsync(string receiptid, int operationstatus, WHConfigQueryDTO wh, bool IsForward = false)
        {
            // Passes all arguments straight to the shared inbound helper.
            this._incommonMethod.UpdateReceiptStatusAsync(receiptid, operationstatus, wh, IsForward);
        }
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
            // More than 70 records are split into 7 parts, and fewer are handled as a single part.
            if (receiptDetailLpn.Count>70)
            {
                divideNum = 7;
            }

            List<List<receipt_detail_lpn>> records = new List<List<receipt_detail_lpn>>();
            BatchProcess<receipt_detail_lpn> batchProcess = new BatchProcess<receipt_detail_lpn>(null, receiptDetailLpn.Count);
            batchProcess.Reset(receiptDetailLpn);
            batchProcess.DivideEqually(divideNum);
            // Each GetProcessData call returns the next part until all records are handed out.
            while (!batchProcess.IsProcessEnd)
            {
                records.Add(batchProcess.GetProcessData());
            }
            // wh is passed by ref, so the child container may replace it, and the later calls use
            // the value it leaves.
            using (var container = UnityTool.GetCreateChildContainer(ref wh))
            {
                IInboundSql inboundSql = SCM.WMS7.Service.ExecuteSql.SqlFactory.CreateInstance<IInboundSql>(container.WorkContext as IWmsWorkContext);
              
                sql = inboundSql.UpdateReceiptDetailPalletizedQtySql();
                // Each part is processed by CreateReceiptDetailLpn through MultiTaskFactory. Every
                // result pair fills the SQL template with 30, the pair's value, the receipt ID and
                // the pair's key.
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
                            // Each chunk is joined with semicolons and sent as a single command.
                            this._repo.ExecuteSqlCommand(string.Join(";", sqls.ToArray()));
                        }
                      
                        this._unitofWork.Commit();
                        dbtran.Commit();
                    }
                    catch (Exception ex)
                    {
                        dbtran.Rollback();
                        this._unitofWork.Reset();
                        // After rollback, only the message of the original exception is kept in
                        // the BusinessException.
                        throw new BusinessException(ex.Message);
                    }
                }
            }
        }
    }
}
