/*
 * Assigns locations to whole-case wave pick tasks in every wave that still has unallocated
 * customer location-converge rows. AllocationWavePickTaskLocConvergeForWholeCase loads those rows
 * per wave and orders them by the cargo order of their location converge. It then loads the wave's
 * provided whole-case tasks with their unassigned details. Whole-pallet tasks with one customer go
 * to AllcationWholeLpnUniqueCustomerLocCg, other whole-pallet tasks go to
 * AllcationWholeLpnMultiCustomerLocCg, and the remaining modes go to AllcationWholeCaseLocCg. Each
 * task is committed on its own, so a failure is logged, the unit of work is reset and the task is
 * returned as a SyncResult without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Common2;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using static SCM.WMS7.Service.Common.IEnumerableExtensions;
using static SCM.WMS7.Service.Common.IListExtensions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService:BaseService, IGarbetroService, IAppService
    {
        /// <summary>
        /// 按整托依次分配唯一客户左上或右上货位 / 多个客户左上或右上货位 / 整件货架货位
        /// </summary>
        public List<SyncResult> AllocationWavePickTaskLocConvergeForWholeCase(decimal wholeLpnOverloadRatio)
        {
            // Only failed tasks are collected, so an empty result means either nothing failed or
            // nothing was pending.
            var returnList = new List<SyncResult>();
            // PICK_MODE is compared with the enum's ordinal as text, not with the enum name.
            var wholeCaseMode = EnumExtensions.Ordinal(WavePickTaskMode.WHOLE_CASE_IN_LOC_BAY).ToString();
            // Only New rows in bay mode whose completion flag is NO or empty are read, untracked.
            // Grouping by WAVE_ID makes each wave one pass of the loop below.
            var batchWaveTaskLocConverges = _repo.GetByQuery<wave_pick_task_customer_loc_cg>(n => n.STATUS == CommonStatus.New
                 && n.PICK_MODE == wholeCaseMode
                 && (n.IS_ALLOCATION_COMPLETED == SysConstants.NO || string.IsNullOrEmpty(n.IS_ALLOCATION_COMPLETED)), isNoTracking: true)
                 .GroupBy(n => n.WAVE_ID).ToArray();
            if (batchWaveTaskLocConverges.Length == 0) return returnList;
            // Tasks of any of these three modes are loaded for a wave, although the converge rows
            // were filtered to the bay mode only.
            var waveTaskWholeCaseModes = new string[] { EnumExtensions.Ordinal(WavePickTaskMode.WHOLE_CASE_IN_LOC).ToString(), EnumExtensions.Ordinal(WavePickTaskMode.WHOLE_CASE_IN_LOC_BAY).ToString(), EnumExtensions.Ordinal(WavePickTaskMode.WHOLE_CASE_IN_LEFT_OR_RIGHT_UNIQUE_CUSTOMER).ToString() };
            var waveTaskStatus = WaveTaskStatus.Provide;
            //波次出库任务的位置收敛索引<LOC,sort>
            var locConvergeIds = batchWaveTaskLocConverges.SelectMany(n => n.Select(m => m.LOC_CONVERGE)).ToArray();
            // One query serves all waves. The map is used to order the rows and is also handed to
            // every allocation method.
            var locConvergesMap = _repo.GetByQuery<location_converge>(q => locConvergeIds.Contains(q.LOC_CONVERGE), true, true)
                .ToDictionary(n => n.LOC_CONVERGE, n => n);
            foreach (var item in batchWaveTaskLocConverges)
            {
                var waveId = item.Key;
                // Sort gets a LOC_CONVERGE-to-CARGO_ORDER map and ties are broken by LOC_CONVERGE.
                // For example, rows whose converges have cargo orders 2 and 1 come out with the
                // cargo-order-1 row first.
                var batchItem = item.Sort("LOC_CONVERGE", locConvergesMap.ToDictionary(n => n.Key, n => (int)n.Value.CARGO_ORDER)).ThenBy(n => n.LOC_CONVERGE).ToList();
                var waveTaskQuery = _repo.GetQueryableByQuery<wave_pick_task>(n => n.WAVE_ID == waveId && n.TASK_STATUS == waveTaskStatus
                     && waveTaskWholeCaseModes.Contains(n.PICK_TASK_TYPE), isNoTracking: false);
                // Ordering by PICK_TASK_TYPE keeps tasks of one mode together. Only ids and types
                // are needed here.
                var waveTasks = waveTaskQuery.Select(n => new { n.TASK_ID, n.PICK_TASK_TYPE }).OrderBy(n => n.PICK_TASK_TYPE).ToList();
                if (waveTasks.Count == 0) continue;
                var tasksBatchIds = waveTasks.Select(n => n.TASK_ID).ToList();
                // Only details with an empty WAVE_PICK_TASK_DETAIL_UDF9 count. The id list is
                // passed with 1000, and the predicate is built from each batch of ids handed to
                // the lambda. CustomerCount, the number of distinct CUSTOMER_ID values, later
                // decides between the unique and multi-customer paths.
                var waveTaskDetailsMap = _repo.GetByQuery<wave_pick_task_detail>(batchTaskIds =>
                    (n => batchTaskIds.Contains(n.TASK_ID) && string.IsNullOrEmpty(n.WAVE_PICK_TASK_DETAIL_UDF9)), tasksBatchIds, 1000)
                .GroupBy(n => n.TASK_ID).ToDictionary(n => n.Key, n => new
                {
                    CustomerCount = n.Select(m => m.CUSTOMER_ID).Distinct().Count(), //客户数
                    Details = n.OrderBy(m => m.TASK_ID).ThenBy(m => m.SEQ_NO).ToList()
                });
                if (waveTaskDetailsMap.Count == 0) continue;
                // Tasks with no qualifying detail are dropped, so every later
                // waveTaskDetailsMap[taskId] lookup finds its key.
                if (waveTaskDetailsMap.Count!= waveTasks.Count)
                {
                    tasksBatchIds = waveTaskDetailsMap.Keys.ToList();
                    waveTasks.RemoveAll(n => !tasksBatchIds.Contains(n.TASK_ID));
                }

                var groupWaveTasks = waveTasks.GroupBy(n => n.PICK_TASK_TYPE).ToArray();
                var pkgIds = waveTaskDetailsMap.SelectMany(n => n.Value.Details.Select(m => m.PACK_ID)).Distinct().ToList();
                // The distinct pack ids of all details are registered with _skuPackService before
                // any allocation runs for the wave.
                _skuPackService.Register2(pkgIds); 
                // Either list stays null when the wave has no task of that kind, which skips the
                // matching block below.
                List<string> waveTaskAllTaskIds = null, waveTaskSingleTaskIds = null;
                foreach (var items in groupWaveTasks)
                {
                    // WHOLE_CASE_IN_LOC tasks are the whole-pallet tasks. Every other mode in
                    // waveTaskWholeCaseModes falls to the whole-case path. If more than one such
                    // mode is present, their task ids are combined in waveTaskSingleTaskIds.
                    if (items.Key == EnumExtensions.Ordinal(WavePickTaskMode.WHOLE_CASE_IN_LOC).ToString())
                    {
                        waveTaskAllTaskIds = items.Select(n => n.TASK_ID).ToList();
                    }
                    else
                    {
                        waveTaskSingleTaskIds = (waveTaskSingleTaskIds ?? new List<string>()).Concat(items.Select(n => n.TASK_ID)).ToList();
                    }
                }
                // Each customer's rows keep the cargo order of batchItem. This map feeds the
                // multi-customer and whole-case paths.
                var customerWaveTaskLocConvergesMap = batchItem
                    .GroupBy(n => n.CUSTOMER_ID).ToDictionary(n => n.Key, n => n.ToList());
                if (waveTaskAllTaskIds != null)
                {
                    //按整托拣货任务
                    var deleteIds = new List<string>(waveTaskAllTaskIds.Count);
                    foreach (var taskId in waveTaskAllTaskIds)
                    {
                        // Example: a task with one customer goes to deleteIds, while a task whose
                        // details span three customers stays in the list.
                        if (waveTaskDetailsMap.ContainsKey(taskId) && waveTaskDetailsMap[taskId].CustomerCount == 1)
                        {
                            deleteIds.Add(taskId);
                        }
                    }
                    // From here on, waveTaskAllTaskIds holds only the multi-customer whole-pallet
                    // tasks.
                    IListExtensions.RemoveAll(waveTaskAllTaskIds, deleteIds);
                    //按整托拣货任务 - 唯一客户
                    foreach (var taskId in deleteIds)
                    {
                        var wavePickTaskDetails = waveTaskDetailsMap[taskId].Details;
                        try
                        {
                            // This path gets the overload ratio and the whole ordered row list of
                            // the wave rather than the per-customer map.
                            AllcationWholeLpnUniqueCustomerLocCg(wholeLpnOverloadRatio, locConvergesMap, batchItem, wavePickTaskDetails);
                            // Committing per task keeps earlier successes stored when a later task
                            // fails.
                            _unitofWork.Commit(true);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogInfo($"AllcationWholeLpnUniqueCustomerLocCg:{ JsonConvert.SerializeObject(ex)}");
                            returnList.Add(new SyncResult() { DATA_ID = taskId, ERROR_MSG = ex.Message });
                            // Resetting the unit of work and reloading each converge row of the
                            // wave keeps the next task from building on changes left by the failed
                            // one. An error during this recovery is only logged, and the loop goes
                            // on.
                            try { UnitOfWorkExtension.Reset(_unitofWork); foreach (var it in batchItem) { _repo.Reload(it); } } catch (Exception e) { LogEx.LogInfo($"AllcationWholeLpnUniqueCustomerLocCg|Reload:{ JsonConvert.SerializeObject(e)}"); }
                        }
                    }
                    //按整托拣货任务 - 多个客户
                    if (waveTaskAllTaskIds.Count > 0)
                    {
                        foreach (var taskId in waveTaskAllTaskIds)
                        {
                            var wavePickTaskDetails = waveTaskDetailsMap[taskId].Details;
                            try
                            {
                                // Unlike the unique-customer path, no overload ratio is passed,
                                // and rows are chosen through the per-customer map.
                                AllcationWholeLpnMultiCustomerLocCg(locConvergesMap, customerWaveTaskLocConvergesMap, wavePickTaskDetails);
                                _unitofWork.Commit(true);
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogInfo($"AllcationWholeLpnMultiCustomerLocCg:{ JsonConvert.SerializeObject(ex)}");
                                returnList.Add(new SyncResult() { DATA_ID = taskId, ERROR_MSG = ex.Message });
                                try { UnitOfWorkExtension.Reset(_unitofWork); foreach (var it in batchItem) { _repo.Reload(it); } } catch (Exception e) { LogEx.LogInfo($"AllcationWholeLpnMultiCustomerLocCg|Reload:{ JsonConvert.SerializeObject(e)}"); }
                            }
                        }
                    }
                }
                //按整件拣货任务
                if (waveTaskSingleTaskIds != null)
                {
                    foreach (var taskId in waveTaskSingleTaskIds)
                    {
                        var wavePickTaskDetails = waveTaskDetailsMap[taskId].Details;
                        try
                        {
                            // This path handles the WHOLE_CASE_IN_LOC_BAY and
                            // WHOLE_CASE_IN_LEFT_OR_RIGHT_UNIQUE_CUSTOMER tasks, with the same
                            // per-task commit and recovery as above.
                            AllcationWholeCaseLocCg(locConvergesMap, customerWaveTaskLocConvergesMap, wavePickTaskDetails);
                            _unitofWork.Commit(true);
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogInfo($"AllcationWholeCaseLocCg:{ JsonConvert.SerializeObject(ex)}");
                            returnList.Add(new SyncResult() { DATA_ID = taskId, ERROR_MSG = ex.Message });
                            try { UnitOfWorkExtension.Reset(_unitofWork); foreach (var it in batchItem) { _repo.Reload(it); } } catch (Exception e) { LogEx.LogInfo($"AllcationWholeCaseLocCg|Reload:{ JsonConvert.SerializeObject(e)}"); }
                        }
                    }
                }
            }
            // Each entry carries the failed task id and the exception message. Successful tasks
            // are not reported.
            return returnList;
        }

    }
}
