/*
 * Assigns pick tasks in a wave to the logged-in user and checks whether they can be assigned.
 * Validation helpers read lazily cached task and detail lists and throw a BusinessException when a
 * rule fails. GetTaskByUser claims one task under a per-user warehouse lock; for some pick types
 * it uses an in-memory lock, and for the rest it uses a conditional SQL update.
 * AssignTasksByCartons claims one task per cart carton and orders the tasks by shared SKUs. It
 * creates a container for each carton, then returns the containers and tasks through
 * _taskContainers and _currentTasks.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.BillQuery;
using Quantum.FrameWorkCore;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.ComInterface;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Fare;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Infrastructure.Collection;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// Pick details not yet picked (status below Picked), taken from AllPickTaskDetails on
        /// first access and cached in _canPickTaskDetails; later changes to the source are not seen
        /// until that field is cleared.
        /// </summary>
        private List<wave_pick_task_detail> CanPickTaskDetails
        {
            get
            {
                if (_canPickTaskDetails == null)
                {
                    _canPickTaskDetails = AllPickTaskDetails.Where(q => q.PICK_STATUS < (decimal)OrderStatus.Picked).ToList();
                }

                return _canPickTaskDetails;
            }
        }

        /// <summary>
        /// Details whose status equals Picked exactly, cached on first access the same way as
        /// CanPickTaskDetails.
        /// </summary>
        private List<wave_pick_task_detail> CanBindingTaskDetails
        {
            get
            {
                if (_canBindingTaskDetails == null)
                {
                    _canBindingTaskDetails = AllPickTaskDetails.Where(q => q.PICK_STATUS == (decimal)OrderStatus.Picked).ToList();
                }

                return _canBindingTaskDetails;
            }
        }
        /// <summary>
        /// 判断是否还有可以操作的任务
        /// </summary>
        private void CheckHasUnPickTask(int taskNum = 1)
        {
            // A null task list counts as zero usable tasks, so the check below throws whenever
            // taskNum is 1 or more.
            var useableTaskNum = 0;
            if (this.CanPickTaskDatas != null)
            {
                useableTaskNum = this.CanPickTaskDatas.Count(a => string.IsNullOrEmpty(a.ASSIGN_BY));
            }

            if (taskNum > useableTaskNum)
            {
                // The message ends with the number of unassigned tasks actually available, e.g.
                // asking for 3 when 2 are free appends "2".
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CustomsDeclaration_000002") + useableTaskNum);
            }
        }

        /// <summary>
        /// 检查任务信息
        /// </summary>
        private void CheckTaskDatas()
        {
            if (this.CanPickTaskDatas == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CustomsDeclaration_000003"));
            }

            // Checks run in order: no list, then a task already held by this user, then no
            // unassigned task left; so a user who already holds a task is rejected even if free
            // tasks remain.
            if (this.CanPickTaskDatas.Any(w => w.ASSIGN_BY == LoginUser.UserID))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CustomsDeclaration_000004"));
            }

            if (!this.CanPickTaskDatas.Any(a => string.IsNullOrEmpty(a.ASSIGN_BY)))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CustomsDeclaration_000003"));
            }
        }


        /// <summary>
        /// 检查任务是否存在
        /// </summary>
        private void TaskExist()
        {
            if (_canPickTaskData == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CustomsDeclaration_000003"));
            }
        }

        /// <summary>
        /// 检查任务明细信息
        /// </summary>
        private void CheckTaskDetailsExist()
        {
            if (CanPickTaskDetails == null || !CanPickTaskDetails.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("CustomsDeclaration_000005"));
            }
        }

        /// <summary>
        /// 检查可绑定的明细信息
        /// </summary>
        private void CheckBindingTaskDetailsExist()
        {
            if (CanBindingTaskDetails == null || !CanBindingTaskDetails.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("没有可绑定容器的任务明细信息"));
            }
        }

        /// <summary>
        /// 分配BG任务
        /// </summary>
        private wave_pick_task SqlAssignTask(List<wave_pick_task> datas)
        {
            var taskIds = datas.Select(s => s.TASK_ID).ToList();
            var parameters = new List<object> { LoginUser.UserID, _taskPickType };
            // Task ids become numbered placeholders after {0} (user) and {1} (pick type); for ids
            // X and Y this yields "{2},{3}" with parameters [user, type, X, Y]. An empty list
            // yields IN ('') so nothing matches and the count check throws.
            var taskIdParams = taskIds.Count == 0 ? "''" : string.Join(",", taskIds.Select((s, i) => "{" + (i + 2) + "}"));
            parameters.AddRange(taskIds);
            var sql = "UPDATE WAVE_PICK_TASK SET ASSIGN_BY = {0},ASSIGN_DATE = NOW() WHERE TASK_ID IN (" + taskIdParams + ") AND PICK_TASK_TYPE = {1} AND TASK_STATUS = '20' AND (ASSIGN_BY IS NULL OR ASSIGN_BY = '') LIMIT 1";
            //此处为条件下订单对应的任务信息 且任务的status为待分配 已指派的任务ID可能为null或者空字符串
            var sqlResult = this._unitofWork.DataContext.Database.ExecuteSqlRaw(sql, parameters);
            // The WHERE clause only matches unassigned tasks and LIMIT 1 caps the update, so a
            // result other than 1 means every candidate was already taken (for example by another
            // user at the same moment).
            if (sqlResult != 1)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("没有可指派的任务信息"));
            }

            var userId = LoginUser.UserID;
            // Reads back the task just claimed by matching the candidate ids against the current
            // user's id, untracked so later tracked updates don't conflict.
            var task = this._repo.GetQueryableByQuery<wave_pick_task>(n => taskIds.Contains(n.TASK_ID) && n.ASSIGN_BY == userId, false).AsNoTracking().FirstOrDefault();
            return task;
        }

        /// <summary>
        /// 分配任务
        /// </summary>
        private void AssignTask()
        {
            // Throws before any field is set when the task's pick type requires
            // WAVE_PICK_TASK_UDF9 to be "Y" and it is not.
            CheckTaskPicked();
            this._canPickTaskData.ASSIGN_BY = LoginUser.UserID;
            this._canPickTaskData.ASSIGN_BY_NAME = LoginUser.UserName;
            this._canPickTaskData.ASSIGN_DATE = DateTime.Now;
            this._repo.Update(_canPickTaskData);
            this._unitofWork.Commit(true);
        }

        /// <summary>
        ///  检查任务是否可被拣
        /// </summary>
        private void CheckTaskPicked()
        {
            // A missing task passes silently here; callers use TaskExist to reject it.
            if (_canPickTaskData == null) { return; }
            if (!string.IsNullOrEmpty(_canPickTaskData.PICK_TASK_TYPE))
            {
                if (_canPickTaskData.PICK_TASK_TYPE.IsIn(WavePickTaskMode.SingleCarton.Ordinal().ToString(), WavePickTaskMode.MixCarton.Ordinal().ToString(), WavePickTaskMode.BatchDeliveryPick.Ordinal().ToString()))
                {
                    // The comparison is exact and case-sensitive, so null, empty or "y" all throw.
                    if (!("Y".Equals(_canPickTaskData.WAVE_PICK_TASK_UDF9)))
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("拣货任务还未处理完成,请联系管理员");
                    }
                }
            }
        }
        /// <summary>
        /// 分配待分配任务[到人]
        /// </summary>
        /// <param name="taskNum">任务数量</param>
        private List<wave_pick_task> AssignTask(int taskNum)
        {

            var assigningTasks = new List<wave_pick_task>();
            // Only requires one free task; Take below returns fewer than taskNum when fewer are
            // unassigned, so callers must not assume the full count.
            this.CheckHasUnPickTask(1);
            assigningTasks = this.CanPickTaskDatas
                .Where(w => string.IsNullOrEmpty(w.ASSIGN_BY))
                .Take(taskNum)
                .ToList();

            foreach (var task in assigningTasks)
            {
                task.ASSIGN_BY = LoginUser.UserID;
                task.ASSIGN_BY_NAME = LoginUser.UserName;
                task.ASSIGN_DATE = DateTime.Now;
                this._repo.Update(task);
            }

            // All assignments are saved in one commit after the loop.
            _unitofWork.Commit(true);

            return assigningTasks;
        }

        /// <summary>
        /// 根据按小车拣货的容器查询没有包装货品的记录
        /// </summary>
        /// <param name="cartonNos">容器</param>
        private List<shipping_container> GetUnPickedTasks(List<string> cartonNos)
        {
            //查询在系统内已有指派数据但分货容器上无拣货信息的记录
            return this._repo.GetQueryableByQuery<shipping_container>(n => cartonNos.Contains(n.SCONTAINER_UDF2), false).AsNoTracking().ToList();
        }

        /// <summary>
        /// 根据登录人获取波次任务
        /// </summary>
        public WavePickTaskQueryDTO GetTaskByUser()
        {
            // _isTasking decides the path: false claims a new task, true looks up the task this
            // user already holds.
            _isTaskQuery = true;
            
            if (!_isTasking)
            {
                // The lock key includes the user id and is scoped to the warehouse, so it
                // serializes only this user's requests; the using declaration releases it when the
                // method returns.
                using var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AssignPickTask", LoginUser.UserID);
                lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                lockManager.Lock();
                #region 塑封批量发货获取工作排程 那边明确写了限制条件
                if (!string.IsNullOrEmpty(_taskPickType))
                {
                    if (_taskPickType.IsIn(WavePickTaskMode.SingleCarton.Ordinal().ToString(), WavePickTaskMode.MixCarton.Ordinal().ToString(), WavePickTaskMode.BatchDeliveryPick.Ordinal().ToString(), WavePickTaskMode.SellProductBatchDeliveryPick.Ordinal().ToString()))
                    {
                        // This condition is set before CheckTaskDatas, which is the first read of
                        // CanPickTaskDatas on this path.
                        _query = new QueryModel
                        {
                            Items = new List<ConditionItem> {
                            new ConditionItem{Field = "WAVE_PICK_TASK_UDF9",Value = "Y" }
                        }
                        };
                    }
                }
                CheckTaskDatas();
                if (_taskPickType.IsIn(WavePickTaskMode.SingleCarton.Ordinal().ToString(), WavePickTaskMode.MixCarton.Ordinal().ToString()))
                {
                    // First() cannot fail here because CheckTaskDatas has already confirmed at
                    // least one unassigned task.
                    _canPickTaskData = this.CanPickTaskDatas.Where(w => string.IsNullOrEmpty(w.ASSIGN_BY)).First();
                    LockTask();
                }
                else
                {
                    // Other pick types claim a task through the conditional SQL update instead,
                    // which returns the row actually won.
                    _canPickTaskData = this.SqlAssignTask(this.CanPickTaskDatas.Where(w => string.IsNullOrEmpty(w.ASSIGN_BY)).ToList());
                }
                #endregion
            }
            else
            {
                _query = new QueryModel
                {
                    Items = new List<ConditionItem>
                    {
                        new ConditionItem{Field = "ASSIGN_BY",Value = LoginUser.UserID }
                    }
                };

                // Returns null when the user holds no task.
                _canPickTaskData = this.CanPickTaskDatas.Where(w => w.ASSIGN_BY == LoginUser.UserID).FirstOrDefault();
            }
            
            var result = WmsAutoMapper.Mapper.Map<wave_pick_task, WavePickTaskQueryDTO>(_canPickTaskData);
            if (_canPickTaskData != null)
            {
                if (_canPickTaskData.PICK_TASK_TYPE == WavePickTaskMode.MixCarton.Ordinal().ToString())
                {
                    // For mixed-carton tasks the total case count is replaced by the number of
                    // details whose status is exactly Picked.
                    result.TOTAL_PICK_CASE_QTY = this.AllPickTaskDetails.Where(w => w.PICK_STATUS == (decimal)OrderStatus.Picked).Count();
                }
            }
            return result;
        }

        /// <summary>
        /// 按小车装箱模式分配任务
        /// </summary>
        public void AssignTasksByCartons(List<string> cartonNos)
        {
            // Unlike GetTaskByUser this lock has no user key, so within a warehouse every carton
            // assignment runs one at a time.
            using var lockManager =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AssignPickTask");
            lockManager.SetWhId(CommonMethod.GetWhGid(_unity));
            lockManager.Lock();
            var hasUnPickTask = GetUnPickedTasks(cartonNos);
            //存在没有包装的记录则先进行处理后再进行容器的分配
            if (hasUnPickTask.Count > 0)
            {
                // Cartons that already have part-picked shipping containers are excluded from new
                // assignment. Their existing records are added back after the transaction.
                hasUnPickTask = hasUnPickTask.Where(n => n.STATUS == SCM.WMS7.DTO.Enum.ShippingContainerStatus.PartPick).ToList();
                // Removes those cartons so only cartons without a part-picked container get a new
                // task, e.g. cartons [C1,C2,C3] with C2 part-picked leave [C1,C3].
                cartonNos = cartonNos.Except(hasUnPickTask.Select(n => n.SCONTAINER_UDF2)).ToList();
            }
            // Task assignment, container creation and their saves share this transaction, so a
            // failure for one carton undoes the whole batch.
            var tran = this._unitofWork.DataContext.Database.BeginTransaction();
            var updateTasks = new List<wave_pick_task>();
            this._taskContainers = new List<shipping_container>();
            try
            {
                if (cartonNos.Count > 0)
                {
                    // Both fields are set before AssignTask so the task lists read during
                    // assignment see them.
                    this._taskMaxCount = cartonNos.Count;
                    this._taskStatus = WaveTaskStatus.ProvideOnly;

                    var assigningTasks = this.AssignTask(cartonNos.Count);
                    string[] taskIds = assigningTasks.Select(n => n.TASK_ID).ToArray();
                    var curQuery = this._repo.GetQueryableByQuery<wave_pick_task_detail>(n => taskIds.Contains(n.TASK_ID), false);
                    // Reduces details to distinct (task, customer, SKU) keys, then groups them per
                    // task with the task having the most distinct SKUs first.
                    var taskSkus = curQuery.GroupBy(n => new { n.TASK_ID, n.CUSTOMER_ID, n.SKU_ID }).Select(n => n.Key).ToList();
                    var orderedGroups = taskSkus.GroupBy(n => n.TASK_ID).OrderByDescending(n => n.Count());
                    var dataGroup = orderedGroups.ToDictionary(n => n.Key, n => n.ToList());
                    var firstTaskId = orderedGroups.First().Key;
                    var skuIds = dataGroup[firstTaskId].Select(n => n.SKU_ID).ToList();
                    var data = new Dictionary<string, decimal>();
                    foreach (var item in orderedGroups)
                    {
                        if (item.Key == firstTaskId) continue;
                        // Scores each other task by how many SKUs it shares with the first task.
                        // Example: A={s1,s2,s3}, B={s1,s4}, C={s2,s3} gives B=1, C=2, so the order
                        // becomes A, C, B.
                        data.Add(item.Key, item.Select(n => n.SKU_ID).Intersect(skuIds).Count());
                    }

                    var newList = new List<wave_pick_task>();
                    newList.Add(assigningTasks.First(n => n.TASK_ID == firstTaskId));
                    foreach (var item in data.OrderByDescending(n => n.Value))
                    {
                        newList.Add(assigningTasks.First(n => n.TASK_ID == item.Key));
                    }
                    assigningTasks = newList;

                    int i = 0;
                    // Cartons are paired with tasks by position in the reordered list; there can
                    // be no more tasks than cartons because AssignTask took at most
                    // cartonNos.Count.
                    foreach (var task in assigningTasks)
                    {
                        this.SetTaskData(task);
                        //创建小车的容器并进行记录
                        this.CreateCartonContainer(cartonNos[i++], dataGroup[task.TASK_ID].First().CUSTOMER_ID, task);
                        // Records the container that CreateCartonContainer built and left on the
                        // container service.
                        this._taskContainers.Add(this._containerService.Order);
                        updateTasks.Add(task);
                    }
                }
                tran.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    tran.Rollback();
                }
                catch (Exception rollbackEx)
                {
                    // A rollback failure is only logged so the original exception is the one
                    // rethrown.
                    LogEx.LogDebug($"{rollbackEx.Message}");
                }
                throw ex;
            }
            finally
            {
                if (tran != null)
                {
                    tran.Dispose();
                }
            }
            //包含未包装货品的记录添加回已经及那边包装的记录后一起返回
            if (hasUnPickTask.Count > 0)
            {
                // Only the partly picked containers are kept. Their tasks are looked up through
                // SCONTAINER_UDF1, which may hold several comma-joined task ids.
                hasUnPickTask = hasUnPickTask.Where(n => n.STATUS == SCM.WMS7.DTO.Enum.ShippingContainerStatus.PartPick).ToList();
                string[] taskIds = hasUnPickTask.Where(n => n.SCONTAINER_UDF1 != null).SelectMany(n => n.SCONTAINER_UDF1.Split(',')).ToArray();
                // Part-picked containers are appended after the new ones, so _taskContainers lists
                // new assignments first.
                this._taskContainers.AddRange(hasUnPickTask);
                // Their tasks are loaded untracked and appended after the newly assigned tasks;
                // one container can contribute several tasks.
                updateTasks.AddRange(this._repo.GetQueryableByQuery<wave_pick_task>(n => taskIds.Contains(n.TASK_ID), false).AsNoTracking().ToList());
            }

            // Exposes the combined task list, with new assignments first followed by tasks of
            // cartons that were already part-picked.
            this._currentTasks = updateTasks;
        }
    }
}
