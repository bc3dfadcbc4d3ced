/*
 * Lazily loads and caches one wave pick task, its detail lines and its detail view rows through a
 * repository resolved from the work context. A caller registers a task id, optionally with a
 * filter. Each getter queries on first use and returns the stored result afterwards, and
 * registering a different id clears everything. Subclasses can inject preloaded data through
 * SetData.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 波次拣货任务相关的数据
    /// </summary>
    public class WaveTaskRelatedData : IWaveTaskRelatedData
    {
        protected CrudRepositoryBase repo;

        public WaveTaskRelatedData(Quantum.Framework.IWmsWorkContext unity)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Cached results; null means not loaded yet, so the matching getter queries on its next
        /// call.
        /// </summary>
        private wave_pick_task task;

        private List<wave_pick_task_detail> taskDetails;

        private List<v_wave_pick_task_detail_list> taskVDetails;


        /// <summary>
        /// The expression filter is used by GetDetails and GetDetailsByOrderId; the QueryModel
        /// filter is also applied to GetVDetails.
        /// </summary>
        private Expression<Func<wave_pick_task_detail, bool>> detailsFilter;
        private QueryModel detailsQueryFilter;

        /// <summary>
        /// Set false at every call of the QueryModel Register overload and true only when that call
        /// repeats the current non-empty id; the expression overload leaves it unchanged.
        /// </summary>
        private bool isNewReister { get; set; } = false;
        protected bool IsNewReister => isNewReister;


        /// <summary>
        /// 当前的任务ID
        /// </summary>
        public string TaskId
        {
            get;
            private set;
        }
        /// <summary>
        /// With a null or empty TaskId the getters skip the database and return null or an empty
        /// list.
        /// </summary>
        public bool IsRegistered => !string.IsNullOrEmpty(TaskId);
        public virtual void Register(string taskId) => Register(taskId, (QueryModel)null);

        /// <summary>
        /// 指定ID和查询条件
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="detailsFilter"></param>
        public void Register(string taskId, Expression<Func<wave_pick_task_detail, bool>> detailsFilter = null)
        {
            // Re-registering the current id keeps the cached data and ignores the new filter; any
            // other id, empty included, clears caches and filters first.
            if (!string.IsNullOrEmpty(taskId) && taskId == TaskId) return;
            Reset();
            TaskId = taskId;
            this.detailsFilter = detailsFilter;
        }

        /// <summary>
        /// 指定ID和查询条件
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="detailsQueryFilter">动态查询</param>
        public void Register(string taskId, QueryModel detailsQueryFilter = null)
        {
            isNewReister = false;
            if (!string.IsNullOrEmpty(taskId) && taskId == TaskId) 
            {
                isNewReister = true;
                return;
            }
            Reset();
            TaskId = taskId;
            this.detailsQueryFilter = detailsQueryFilter;
        }

        /// <summary>
        /// 重置之前缓存的数据
        /// </summary>
        private void Reset()
        {
            // Filters are cleared too, so RegisterDetailFilter has to be called after Register,
            // not before.
            task = null;
            detailsFilter = null;
            detailsQueryFilter = null;
            taskDetails = null;
            taskVDetails = null;
        }

        /// <summary>
        /// 获取任务数据
        /// </summary>
        /// <returns></returns>
        public wave_pick_task GetTask()
        {
            if (task != null) return task;
            // A missing task leaves the field null, so later calls query again.
            if (IsRegistered) task = repo.GetByID<wave_pick_task>(TaskId);
            return task;
        }

        /// <summary>
        /// 根据当前数据获取相关的明细
        /// </summary>
        /// <returns></returns>
        public List<wave_pick_task_detail> GetDetails()
        {
            if (taskDetails != null) return taskDetails;
            if (IsRegistered)
            {
                var items = repo.GetQueryableByQuery<wave_pick_task_detail>(n =>  n.TASK_ID == TaskId);
                if (detailsFilter != null) items = items.Where(detailsFilter);
                if (detailsQueryFilter != null) items = items.Where(detailsQueryFilter);
                // ToList yields an empty list rather than null when no rows match, so an empty
                // result is cached as well.
                taskDetails = items.OrderBy(n => n.SHIPPING_ORDER_ID).ToList();
            }
            // When unregistered, a new empty list is returned each time and nothing is stored.
            return taskDetails ?? new List<wave_pick_task_detail>() ;
        }

        /// <summary>
        /// 根据当前数据获取相关的明细
        /// </summary>
        /// <returns></returns>
        public List<v_wave_pick_task_detail_list> GetVDetails()
        {
            if (taskVDetails != null) return taskVDetails;
            if (IsRegistered)
            {
                var items = repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n =>  n.TASK_ID == TaskId);
                if (detailsQueryFilter != null) items = items.Where(detailsQueryFilter);
                taskVDetails = items.OrderBy(n => n.SHIPPING_ORDER_ID).ToList();
            }
            return taskVDetails ?? new List<v_wave_pick_task_detail_list>();
        }

        /// <summary>
        /// 根据订单获取拣货任务明细
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public List<wave_pick_task_detail> GetDetailsByOrderId(string shippingOrderId)
        {
            // Matches by order id alone, so lines from any task of that order come back, narrowed
            // only by the current filters.
            var items = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
            if (detailsFilter != null) items = items.Where(detailsFilter);
            if (detailsQueryFilter != null) items = items.Where(detailsQueryFilter);
            // The result is not cached, so a later GetDetails still returns the task's own lines.
            var orderDetails = items.OrderBy(n => n.SHIPPING_ORDER_ID).ToList();
            return orderDetails ?? new List<wave_pick_task_detail>();
        }

        /// <summary>
        /// 获取拣选订单的id列表
        /// </summary>
        public List<string> GetOrderIds()
        {
            var task = GetTask();
            if (task == null || string.IsNullOrEmpty(task.WAVE_ID)) return new List<string>();
            string waveId = task.WAVE_ID;
            // Returns every shipping order of the task's wave, not just those in this task's
            // lines, and queries on each call.
            return repo.GetQueryableByQuery<shipping_order>(n => n.WAVE_ID == waveId).Select(n => n.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// 指定明细的查询条件
        /// </summary>
        /// <param name="detailsFilter"></param>
        public void RegisterDetailFilter(Expression<Func<wave_pick_task_detail, bool>> detailsFilter)
        {
            // An already loaded detail list is not cleared, so this affects GetDetails only before
            // its first load.
            this.detailsFilter = detailsFilter;
        }

        protected void SetData(wave_pick_task task = null, List<wave_pick_task_detail> taskDetails = null)
        {
            // Overwrites the caches directly; a null argument leaves that part to be loaded lazily
            // by the getters.
            this.task = task;
            this.taskDetails = taskDetails;
        }
    }
}
