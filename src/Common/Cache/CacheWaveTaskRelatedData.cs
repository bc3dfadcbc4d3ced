/*
 * Adds a bulk preload on top of the lazy per-task loader. Fill queries tasks and detail lines for
 * many task ids at once into lists the caller supplies. Register then passes the matching task and
 * its lines to the base through SetData, so Fill has to run before Register for the preloaded data
 * to be used.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 可以缓存的波次任务相关的数据，在领取任务时可以调
    /// </summary>
    public class CacheWaveTaskRelatedData : WaveTaskRelatedData
    {
        private List<wave_pick_task> allTasks;

        private Dictionary<string, List<wave_pick_task_detail>> allTaskDetails;

        public CacheWaveTaskRelatedData(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        public List<wave_pick_task> AllTasks => allTasks;

        /// <summary>
        /// 要求确保在1在之前Fill所有需要的数据
        /// </summary>
        /// <param name="taskId"></param>
        public override void Register(string taskId)
        {
            base.Register(taskId);
            // Goes on only when the base set IsNewReister, which its QueryModel overload does when
            // taskId equals the id already registered; an empty id skips the handoff.
            if (!IsNewReister || string.IsNullOrEmpty(taskId)) return;
            // A task id absent from the preload, or an unfilled cache, passes null, so GetTask and
            // GetDetails fall back to their own query.
            SetData(allTasks?.FirstOrDefault(n => n.TASK_ID == taskId),
                allTaskDetails == null || !allTaskDetails.ContainsKey(taskId) ? null : allTaskDetails[taskId]
                ) ;
        }

        /// <summary>
        /// 填充
        /// </summary>
        /// <param name="taskIds"></param>
        public void Fill(List<string> taskIds , List<wave_pick_task> tasks = null, List<wave_pick_task_detail> taskDetails = null, Expression<Func<wave_pick_task, bool>> taskFilter = null)
        {
            if (taskIds == null || taskIds.Count == 0) return;
            
            // Each part loads only if the caller passes a list; rows are appended to that list and
            // the same list object is kept as the cache, so the caller and this class share it.
            if (tasks != null)
            {
                var items = repo.GetQueryableByQuery<wave_pick_task>(n=> taskIds.Contains(n.TASK_ID));
                // taskFilter narrows only the tasks, never the detail lines.
                if (taskFilter != null) items = items.Where(taskFilter);
                tasks.AddRange(items.ToList());
                allTasks = tasks;
            }
            if (taskDetails != null)
            {
                var items = repo.GetQueryableByQuery<wave_pick_task_detail>(n => taskIds.Contains(n.TASK_ID));
                taskDetails.AddRange(items.ToList());
                // Regroups the whole list, including anything it held before, by TASK_ID; details
                // for T1, T1, T2 give two keys.
                allTaskDetails = taskDetails.GroupBy(n => n.TASK_ID).ToDictionary(n => n.Key, n => n.ToList());
            }
        }
    }
}
