/*
 * Handles warehouse wave picking: claiming tasks under a per-warehouse lock, confirming picks, and
 * rolling detail-line statuses up into task and wave statuses. The batch path
 * WavePickTaskDetailsAutoAllocated narrows the shared service queries and lets
 * SetFilterPickDetails load a capped batch of unpicked detail lines grouped by a pick-group field.
 * It then calls GetToPickDetails repeatedly until it returns nothing, picking each group under
 * locks in OnlyDetailsPick. A group that throws is recorded in skipPickGroupIds so later batch
 * loads exclude it. Finished tasks are then flagged through WAVE_PICK_TASK_UDF9 and wave statuses
 * recalculated, with pickGroup, pickGroupFunc, allTaskDetails and _invReadDatas carried as shared
 * state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.DataModel;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.Tools;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.RoleManage.DTO;
using AutoMapper;
using FunctionStatusProxyService;
using Quantum.Framework.ConfigurationWrapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 拣货工作服务
    /// </summary>
    public partial class MIVETROService : BaseService, IMLILYService
    {
        #region 服务基础信息部分
        /// <summary>
        /// Requires _wave to be loaded; an empty operation mode is rejected only when service
        /// options exist and IsMustHasWaveOperationMode is true, so with null _serviceOptions an
        /// empty mode passes.
        /// </summary>
        void CheckWave()
        {
            if (_wave == null)
            {
                throw new BusinessException(C.R("波次单不存在或已删除"));
            }
            if (string.IsNullOrEmpty(_wave.WAVE_OPERATION_MODE) && this._serviceOptions != null && _serviceOptions.IsMustHasWaveOperationMode == true)
            {
                throw new BusinessException(C.R("波次单" + _wave.WAVE_ID + "操作模式不能为空"));
            }
        }
        /// <summary>
        /// Throws for a null or empty list, so callers can rely on at least one task line
        /// afterwards.
        /// </summary>
        void CheckTaskExist(List<v_wave_pick_task_detail_list> wavePickTaskDetailList)
        {
            if (wavePickTaskDetailList == null || !wavePickTaskDetailList.Any())
            {
                throw new BusinessException(C.R("没有可操作的任务"));
            }
        }
        #endregion

        #region 任务分配与领取

        /// <summary>
        /// 批拣拣货任务拣货确认
        /// </summary>
        void WaveTogetherPick(List<wave_pick_task_detail> wavePickTaskDetailList)
        {
            //拣货明细状态已拣货
            foreach (var item in wavePickTaskDetailList)
            {
                item.PICK_STATUS = (decimal)OrderStatus.Picked;
            }
            // Committed before the roll-up so that UpdateWavePickTaskStatus, which re-reads the
            // details by task id, sees these lines as Picked.
            _unitofWork.Commit();
            // Distinct ids so each parent task is recomputed once however many of its lines were
            // picked.
            var taskIds = wavePickTaskDetailList.Select(p => p.TASK_ID).Distinct().ToList();
            this.UpdateWavePickTaskStatus(taskIds);

            //拣货单明细 UDF10 = 'Y'  (PICK_DETAIL.PICK_ID 的标示 在库存交易 处理中 若是一样之拣货模式 则相关的库存不会再去做Update 只会做新增 )
            var pickIds = wavePickTaskDetailList.Select(p => p.PICK_ID).Distinct().ToList();
            var pickDetails = this._repo.GetByQuery<shipping_pick_detail>(p => pickIds.Contains(p.PICK_ID));
            foreach (var pickDetail in pickDetails)
            {
                pickDetail.PICK_UDF10 = "Y";
            }
            _unitofWork.Commit();
        }

        /// <summary>
        /// Recomputes each task's status from its non-cancelled lines: none left gives Cancelled, a
        /// single distinct status equal to Picked gives Picked, anything else Picking. Example:
        /// lines Picked, Picked, Cancelled give the distinct set {Picked}, so Picked; one Picked
        /// line plus one unpicked line give two statuses, so Picking.
        /// </summary>
        void UpdateWavePickTaskStatus(List<string> taskIds)
        {
            var tasks = this._repo.GetByQuery<wave_pick_task>(p => taskIds.Contains(p.TASK_ID));
            var taskDetails = this._repo.GetByQuery<wave_pick_task_detail>(p => taskIds.Contains(p.TASK_ID));
            foreach (var task in tasks)
            {
                //取有效的任务明细
                var taskDetailStatuses = taskDetails.Where(w => w.TASK_ID == task.TASK_ID && w.PICK_STATUS != (decimal)CommonStatus.Cancelled).Select(s => s.PICK_STATUS).Distinct().ToList();
                if (taskDetailStatuses.Count == 0)
                {
                    //全部取消
                    task.TASK_STATUS = WaveTaskStatus.Cancelled;
                }
                else if (taskDetailStatuses.Count == 1 && taskDetailStatuses.First() == (decimal)OrderStatus.Picked)
                {
                    //全部拣货
                    task.TASK_STATUS = WaveTaskStatus.Picked;
                }
                else
                {
                    //部分拣货
                    task.TASK_STATUS = WaveTaskStatus.Picking;
                }
                _repo.Update(task);
            }
            // One commit after the loop saves all recomputed task statuses together.
            _unitofWork.Commit();
        }

        /// <summary>
        /// 根据输入的任务ID领取任务
        /// </summary>
        /// <param name="wavePickTaskIdList"></param>
        public void AssignWavePickTasksByTaskIds(List<string> wavePickTaskIdList)
        {
            // The tasks are read and checked after the lock is taken, per warehouse, so two users
            // claiming the same task at once cannot both pass the check below.
            QuantumLockManagerProxy quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("AssignPickTask");
            //统一加锁防止数据不一致
            try
            {
                //设置lockmanager仓库主键
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.Lock();

                List<wave_pick_task> wavePickTaskList = _repo.GetByQuery<wave_pick_task>(p => wavePickTaskIdList.Contains(p.TASK_ID));

                //查找指定的任务中，ASSIGN_BY 不为空，且 ASSIGN_BY 不等于准备领取任务的用户
                var assignTaskIds = wavePickTaskList.Where(p => !string.IsNullOrEmpty(p.ASSIGN_BY) && p.ASSIGN_BY != LoginUser.UserID).Select(p => p.TASK_ID).ToList().Distinct().ToList();

                //领取的任务不能已被其他人领取
                if (assignTaskIds != null && assignTaskIds.Any())
                {
                    // A single task claimed by someone else aborts the whole call before any task
                    // changes; tasks already claimed by the current user pass and are stamped
                    // again.
                    throw new BusinessException(C.R("任务[" + string.Join(",", assignTaskIds) + "]已被他人领取，请检查!"));
                }

                // Ids with no matching task are ignored, since only rows returned by the query are
                // updated.
                foreach (var wavePickTask in wavePickTaskList)
                {
                    //设置领取信息
                    wavePickTask.ASSIGN_BY = LoginUser.UserID;
                    wavePickTask.ASSIGN_BY_NAME = LoginUser.UserName;
                    wavePickTask.ASSIGN_DATE = DateTime.Now;
                    _repo.Update(wavePickTask);
                }
                _unitofWork.Commit();
            }
            finally
            {
                // Runs also when the claim check throws, so the warehouse lock is released on both
                // paths.
                quantumLockManager?.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// 按查询条件查询拣货任务
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<WavePickTaskEditDTO> SearchTaskDatas(QueryModel query)
        {
            // Returns null rather than an empty list when there are no conditions, so an empty
            // query never loads every task; callers must check for null.
            if (query == null || query.Items == null || !query.Items.Any())
            {
                return null;
            }
            var dataList = _repo.GetQueryableByQuery<wave_pick_task>(q => true, false).Where(query).OrderBy(n => n.WAVE_ID).ToList();
            return WmsAutoMapper.Mapper.Map<List<wave_pick_task>, List<WavePickTaskEditDTO>>(dataList);
        }

        /// <summary>
        /// 批波次拣货确认(一次处理大量单据的方式)
        /// </summary>
        /// <returns>item1:处理总条数，item2:处理成功的条数,item3:处理失败的ID集合</returns>
        public Tuple<int, int, List<string>, string> WavePickTaskDetailsAutoAllocated()
        {
            // Conditions are added in place to the shared _serviceOptions.Query: only tasks in
            // status Provide whose UDF9 is still N, meaning FlagOnlyPick has not yet marked them
            // Y.
            _serviceOptions.Query.Items.Add(new ConditionItem(nameof(wave_pick_task.TASK_STATUS), QueryMethod.In, new List<string>() { WaveTaskStatus.Provide }));
            _serviceOptions.Query.Items.Add(new ConditionItem { Field = nameof(wave_pick_task.WAVE_PICK_TASK_UDF9), Value = "N" });
            var dataList = this.SearchTaskDatas(_serviceOptions.Query);
            if (dataList == null || !dataList.Any())
            {
                return new Tuple<int, int, List<string>, string>(0, 0, new List<string>(), "没有可拣货的任务数据");
            }

            var taskIds = dataList.Select(s => s.TASK_ID).ToList();
            // Limits the detail query to lines of the tasks just found.
            _serviceOptions.DetailQuery.Items.Add(new ConditionItem(nameof(wave_pick_task_detail.TASK_ID), QueryMethod.In, taskIds));

            string pickGroupField = null;
            // With IsRepTask, only lines whose replenishment is complete are taken and
            // pickGroupField stays null, so lines are grouped one per GUID; otherwise lines are
            // grouped per shipping order, which OnlyDetailsPick then locks by order id.
            if (_serviceOptions.IsRepTask == true)
            {
                _serviceOptions.DetailQuery.Items.Add(new ConditionItem(nameof(wave_pick_task_detail.REPLENISHMENT_TASK_ID), QueryMethod.EmptyString, string.Empty));
                _serviceOptions.DetailQuery.Items.Add(new ConditionItem { Field = nameof(wave_pick_task_detail.REPLENISHMENT_STATUS), Value = ReplenishmentStatus.Conmplete.ToString() });
            }
            else
            {
                _serviceOptions.DetailQuery.Items.Add(new ConditionItem(nameof(wave_pick_task_detail.REPLENISHMENT_TASK_ID), QueryMethod.Equal, string.Empty));
                pickGroupField = nameof(wave_pick_task_detail.SHIPPING_ORDER_ID);
            }
            // Batch size: no Count or a Count above 50000 gives 10000, otherwise Count itself; for
            // example Count 300 gives 300 and Count 80000 gives 10000.
            SetFilterPickDetails(_serviceOptions.DetailQuery, pickGroupField, _serviceOptions.Count.HasValue == false || _serviceOptions.Count.Value > 50000 ? 10000 : _serviceOptions.Count.Value);

            StringBuilder retMsg = new StringBuilder();
            int totalNum = 0;
            int successNum = 0;
            List<string> skipPickGroupIds = new List<string>();
            // Each pass handles one group from the loaded batch; a failure only records that group
            // and moves on, and the loop ends when GetToPickDetails returns no lines.
            while (true)
            {
                var tPickDetails = this.GetToPickDetails();
                // totalNum counts every line handed out, including those of failed groups, while
                // successNum counts only lines that were picked; groups of 4 and 3 lines with the
                // second failing give 7 and 4.
                totalNum += tPickDetails.Count;
                if (tPickDetails.Count == 0)
                {
                    break;
                }
                try
                {
                    this.OnlyDetailsPick(tPickDetails);
                    successNum += tPickDetails.Count;
                }
                catch (Exception ex)
                {
                    // The failing key goes into the field list that excludes it from later batch
                    // loads and into this local list returned to the caller.
                    string errPickGroupId = this.RecordSkipDetailId();
                    retMsg.Append($"[{errPickGroupId}],拣货任务处理失败:{ex.Message}");
                    skipPickGroupIds.Add(errPickGroupId);
                }
            }

            var waveIds = dataList.Select(n => n.WAVE_ID).Distinct().Where(n => !string.IsNullOrEmpty(n)).ToList();
            // Each follow-up step has its own try, so a flagging failure still lets wave statuses
            // update; errors are appended to the message instead of thrown.
            try
            {
                //将已完成的任务标记为Y
                this.FlagOnlyPick(taskIds);
            }
            catch (Exception ex)
            {
                retMsg.Append($" 更新拣货任务标识失败:{ex.Message}");
            }
            try
            {
                //根据拣货的情况更新波次单的状态
                this.UpdateWaveStatus(waveIds.ToArray());
            }
            catch (Exception ex)
            {
                retMsg.Append($" 更新波次单失败:{ex.Message}");
            }

            return new Tuple<int, int, List<string>, string>(totalNum, successNum, skipPickGroupIds, retMsg.ToString());
        }

        /// <summary>
        /// 根据波次单的拣货情况更新波次单的状态
        /// </summary>
        /// <param name="waveIds"></param>
        public void UpdateWaveStatus(params string[] waveIds)
        {
            // An empty array does nothing; otherwise each wave is recalculated by its own call
            // using the current warehouse model.
            if (waveIds.Length > 0)
            {
                foreach (var waveId in waveIds)
                {
                    //批量调用仓库配置会导致SQL查询超长，改成单个循环赋值进去
                    UpdateWaveStatus(null, waveId, _whModel, null, true);
                }
            }
        }

        /// <summary>
        /// Loads the next batch of open task lines matching query (execCount at most, ordered by pick group and order line)
        /// and groups them by pickGroup (GUID when empty) for GetToPickDetails, leaving skipped groups out
        /// (as GarbetroService.SetFilterPickDetails without its task map).
        /// </summary>
        public void SetFilterPickDetails(QueryModel query, string pickGroup, int execCount)
        {
            // Without a group field each line's GUID is its own group, so every line is picked
            // separately.
            if (string.IsNullOrEmpty(pickGroup))
            {
                pickGroup = "GUID";
            }
            // Only the first call fixes pickGroup, filterQuery (holding the same Items list as
            // query), batchCount and the compiled key selector; later calls keep using this
            // selector for ordering and grouping.
            if (pickGroupFunc == null)
            {
                this.pickGroup = pickGroup;
                this.filterQuery = new QueryModel { Items = query.Items };
                this.batchCount = execCount;
                var exp = new DefaultLambdaExpression<wave_pick_task_detail>();
                exp.Append(pickGroup);
                // Builds a lambda reading the property named by pickGroup and compiles it into a
                // delegate used for both ordering and grouping.
                pickGroupFunc = exp.GetExpression<string>().Compile();
            }
            if (skipPickGroupIds.Count > 0)
            {
                // Previously failed groups are excluded by a NotIn condition on the group field,
                // added to the passed query's item list.
                query.Items.Add(new ConditionItem { Field = pickGroup, Method = QueryMethod.NotIn, Value = skipPickGroupIds });
            }
            // Only lines below Picked status are loaded, ordered by group key then order line, and
            // capped at execCount.
            var all = _repo.GetQueryableByQuery<wave_pick_task_detail>(q => q.PICK_STATUS < (decimal)OrderStatus.Picked, false).Where(query).OrderBy(pickGroupFunc)
                .ThenBy(n => n.ORDER_LINE_ID)
                .Take(execCount).ToList();
            // Marks the last batch: fewer rows than requested means nothing else matches;
            // execCount 10000 returning 9876 sets it true, exactly 10000 leaves it false.
            isGetAll = all.Count < execCount;
            allTaskDetails = all.GroupBy(pickGroupFunc).ToDictionary(n => n.Key, n => n.ToList());
            // The stack is filled in key enumeration order, so groups are handed out last-first.
            pickGroupKeys = new Stack<string>(allTaskDetails.Keys);
        }

        /// <summary>
        /// 记录跳过的明细ID，返回记录的跳过ID
        /// </summary>
        public string RecordSkipDetailId()
        {
            // currPickGroupKey is the group handed out last, so this must run right after that
            // group fails and before the next is taken.
            skipPickGroupIds.Add(currPickGroupKey);
            return currPickGroupKey;
        }

        /// <summary>
        /// 将PickTaskDetails的数据更新到相对应的PickTask中(对指定任务标记为已拣货)
        /// </summary>
        public void FlagOnlyPick(List<string> taskIds)
        {
            //检查任务明细按分组拣货时，发现仍然存在未拣货的情况，此时跳过该任务并打标记
            var comStatuses = new decimal?[] { (decimal)OrderStatus.Picked, (decimal)CommonStatus.Cancelled };
            // Finds tasks that still have a line neither Picked nor Cancelled and with no PICK_ID;
            // every other given task counts as complete.
            var pickTaskIds = _repo.GetQueryableByQuery<wave_pick_task_detail>(n => taskIds.Contains(n.TASK_ID) && !comStatuses.Contains(n.PICK_STATUS) && string.IsNullOrEmpty(n.PICK_ID)).Select(n => n.TASK_ID).Distinct().ToList();
            // Nothing is flagged when every given task still has open lines; with tasks A, B and C
            // where only B has open lines, A and C get UDF9 Y, which keeps them out of the next
            // run's task query.
            if (pickTaskIds.Count != taskIds.Count)
            {
                //获取已完成的拣货任务ID
                var completedPickTaskIds = taskIds.Except(pickTaskIds).ToList();
                //批量更新刚已拣货的任务为已完成
                var waveTasks = _repo.GetByQuery<wave_pick_task>(n => completedPickTaskIds.Contains(n.TASK_ID));
                foreach (var waveTask in waveTasks)
                {
                    waveTask.WAVE_PICK_TASK_UDF9 = "Y";
                    _repo.Update(waveTask);
                }
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// 根据明细批量进行拣货(批拣)
        /// </summary>
        public void OnlyDetailsPick(List<wave_pick_task_detail> taskDetails)
        {
            //不管哪种模式-取一下，供下面的账务交易统一使用
            _canPickTaskDetails = taskDetails;

            //清空只读库存列表，因为本次拣货交易处理过程中可能会修改库存数量
            _invReadDatas = null;
            //检查捡货数据是否为空
            this.CheckTaskDetailsExist();

            List<string> pickGroupValues = null;
            // With shipping-order grouping the current group key is the order id to lock;
            // otherwise each distinct task id among the lines is locked.
            if (pickGroup == "SHIPPING_ORDER_ID")
            {
                pickGroupValues = new List<string>() { currPickGroupKey };
            }
            else
            {
                pickGroupValues = CanPickTaskDetails.Select(n => n.TASK_ID).ToList().Distinct().ToList();
            }
            //锁定指定拣货标识操作
            var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("PickTask", currPickGroupKey, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes);
            try
            {
                //设置lockmanager仓库主键
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                // The manager is created for the current group key, then re-initialised and locked
                // for each value in turn, each lock retrying once.
                foreach (var pickGroupValue in pickGroupValues)
                {
                    quantumLockManager.Init(pickGroupValue, null, lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                    quantumLockManager.Lock();
                }
                // Picking starts only after every lock is taken; the finally runs also when
                // locking or picking throws, which the batch loop records as a skipped group.
                this.DoOnlyPick();
            }
            finally
            {
                quantumLockManager?.Dispose();
            }
        }

        /// <summary>
        /// Lazy inventory read for the current lines, reloaded on the first access after
        /// OnlyDetailsPick clears _invReadDatas, and filtered by every lot, location, case and LPN
        /// found in CanPickTaskDetails.
        /// </summary>
        List<vinventory> InvReadDatas
        {
            get
            {
                if (this._invReadDatas == null)
                {
                    var lotids = CanPickTaskDetails.Select(s => s.LOT).Distinct().ToList();
                    var locs = CanPickTaskDetails.Select(s => s.PICK_LOC).Distinct().ToList();
                    var caseids = CanPickTaskDetails.Select(s => s.CASE_ID).Distinct().ToList();
                    var lpnids = CanPickTaskDetails.Select(s => s.LPN_ID).Distinct().ToList();
                    // N/A is always added, so inventory rows whose LPN_ID is N/A match even when
                    // no line carries that value.
                    if (!lpnids.Contains("N/A"))
                    {
                        lpnids.Add("N/A");
                    }
                    // The four lists are matched independently, so a row matching each list
                    // without matching one line's exact combination is loaded too; AsNoTracking
                    // keeps the rows untracked by the context.
                    this._invReadDatas = this._repo.GetQueryableByQuery<vinventory>(q => lotids.Contains(q.LOT) && locs.Contains(q.LOC) && caseids.Contains(q.CASE_ID) && lpnids.Contains(q.LPN_ID))
                                                   .AsNoTracking()
                                                   .ToList();
                }
                return this._invReadDatas;
            }
        }

    }
}
