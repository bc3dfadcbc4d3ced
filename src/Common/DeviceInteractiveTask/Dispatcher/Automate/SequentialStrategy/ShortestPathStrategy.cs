/*
 * Picks the task whose destination port is nearest to the port the passage's last successful task
 * went to. Filter reads that task's first TO_LOC and keeps it in currentToLoc only if the location
 * cache knows it. Sort then groups the candidates by destination port in string order and records
 * in position the task next to that port, and GetTask returns that task. When no successful task
 * exists, currentToLoc stays null and all three steps use the base ordering. The steps share
 * fields, so they depend on the base class calling Filter, Sort and GetTask in that order.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy
{
    /// <summary>
    /// 最短路径任务
    /// </summary>
    public class ShortestPathStrategy : SequentialStrategyBase
    {
        #region Members

        /// <summary>
        /// 设备交互任务service
        /// </summary>
        private ITaskControlService taskControlService;

        /// <summary>
        /// 库位基础数据
        /// </summary>
        private CacheLocationData locationData;

        /// <summary>
        /// 当前接驳口
        /// </summary>
        private string currentToLoc;

        /// <summary>
        /// 当前接驳口的位置
        /// </summary>
        private int position;

        #endregion

        #region Initialize

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="locationData"></param>
        /// <param name="taskControlService"></param>
        /// <param name="relatedData"></param>
        /// <param name="constraintService"></param>
        public ShortestPathStrategy(
            CacheLocationData locationData,
            ITaskControlService taskControlService,
            ITaskDispatchRuleRelatedData relatedData,
            IConstraintService constraintService
            ) : base(relatedData, constraintService)
        {
            this.locationData = locationData;
            this.taskControlService = taskControlService;
        }

        #endregion

        #region Methods                     

        /// <summary>
        /// 筛选
        /// </summary>
        /// <param name="tasks"></param>
        /// <param name="conditions"></param>
        /// <returns></returns>
        protected override List<device_interactive_task> Filter(List<device_interactive_task> tasks, QueryModel conditions)
        {
            // Cleared first so that a port from an earlier call cannot steer Sort and GetTask when
            // this call finds no last task.
            currentToLoc = null;
            // Finds the latest succeeded task in this passage, by UPDATED_DATE descending.
            var c = CommonMethod.BuildSearchParameters(1,
                new ConditionItem { Field = "PASSAGE", Value = this.passageId },
                new ConditionItem { Field = "EXECUTE_STATUS", Value = ExecuteStatus.Succeed.Ordinal() });
            c.PageInfo.SortField = "UPDATED_DATE";
            c.PageInfo.SortDirection = "DESC";
            var lastTask = taskControlService.Search(c).FirstOrDefault();
            if (lastTask == null) return base.Filter(tasks, conditions);
            // Only the first detail's TO_LOC serves as the reference port.
            var lastTaskLoc = taskControlService.GetDetails(lastTask.DEVICE_INTERACTIVE_TASK_ID).FirstOrDefault().TO_LOC;

            //添加到缓存
            locationData.Register(lastTaskLoc);

            //判断是否当前接驳口缓存里有
            if (locationData.GetLocation() == null) return new List<device_interactive_task>();

            // Reached only when the location cache has the port. An unknown port returns an empty
            // list above, so no task is picked this round.
            currentToLoc = lastTaskLoc;

            return base.Filter(tasks, conditions);
        }

        /// <summary>
        /// 获取task
        /// </summary>
        /// <param name="tasks"></param>
        /// <returns></returns>
        protected override device_interactive_task GetTask(List<device_interactive_task> tasks)
        {
            // With no reference port, the base choice, the first task, applies.
            if (string.IsNullOrEmpty(currentToLoc)) return base.GetTask(tasks);
            if (tasks.Count == 0) return null;

            var index = position;
            var rIndex = position + 1;
            // Returns the task at position when that is a valid index, otherwise the task just
            // after it. With position -1 (no tasks at ports below the current one), that is the
            // first task.
            while (index >= 0 || rIndex < tasks.Count)
            {
                if (index >= 0) return tasks[index];
                return tasks[rIndex];
            }
            return null;
        }

        /// <summary>
        /// 排序
        /// </summary>
        /// <param name="tasks"></param>
        /// <returns></returns>
        protected override List<device_interactive_task> Sort(List<device_interactive_task> tasks)
        {
            if (string.IsNullOrEmpty(currentToLoc)) return base.Sort(tasks);
            if (tasks.Count == 0) return tasks;

            // Task ids must be unique here, since ToDictionary throws on a duplicate.
            var taskWithIds = tasks.ToDictionary(n => n.DEVICE_INTERACTIVE_TASK_ID, n => n);
            // Groups task ids by destination port. A task appears under each port GetTaskToLoc
            // returns for it, and a task it returns nothing for is left out of the sorted list.
            var details = taskControlService.GetTaskToLoc(taskWithIds.Keys.ToList())
                .GroupBy(n => n.TO_LOC)
                .ToDictionary(n => n.Key, n => n.Select(m => m.DEVICE_INTERACTIVE_TASK_ID).ToList());

            var keys = new List<string>(details.Keys);
            var isAdd = true;//当前接驳口里有任务
            if (!keys.Contains(currentToLoc))
            {
                //查询无结果则，则添加进列表
                keys.Add(currentToLoc);
                isAdd = false;
            }
            // Example with ports A01 (2 tasks), A03 (1) and A05 (3). If the current port is A03,
            // index is 1 and position is 2, the A03 task. If the current port is A04, which has no
            // tasks, it sorts to index 2 and is removed; position is 3 - 1 = 2, the last task
            // before it, again the A03 task.
            keys = keys.OrderBy(n => n).ToList();
            var index = keys.IndexOf(currentToLoc);
            if (!isAdd) keys.RemoveAt(index);
            // The task nearest the current port in the sorted list, which GetTask takes: the port's first task, or
            // the last task of the ports below it when it has none (-1 when there is none below either).
            position = keys.Take(index).Sum(n => details[n].Count) - (isAdd ? 0 : 1);

            // Tasks are listed port by port in the sorted order, so list indexes match the
            // position worked out above.
            return keys.SelectMany(n => details[n].Select(m => taskWithIds[m])).ToList();
        }

        #endregion
    }
}
