/*
 * Supplies device_interactive_task_detail rows as task data: detail rows grouped by task id, their
 * distinct locations, their parent tasks keyed by id, and the rows at given locations.
 * Location-based reads prefer the detail rows already held in Datas and query the database only
 * when Datas is null or empty. GetTaskDataMap always reads from the database and narrows the
 * result by ExecDetail when it is set.
 */
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Error.Handle;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.BLL;
using SCM.WMS7.Service.Count.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum;
using System.Data;
using Quantum.Framework.Core.Ey.Helpers;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public class DeviceTaskDetailData : TaskDataRepositoryBase
    {
        private CrudRepositoryBase repo;
        public DeviceTaskDetailData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public override Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> orderIds)
        {
            QueryModel filter = new QueryModel();
            // When ExecDetail is set, GetSqlWhereByModel turns it into the search's QueryModel.
            // Otherwise a new, empty QueryModel is applied.
            if (ExecDetail != null)
            {
             var search = new SearchParameters();
             CommonMethod.GetSqlWhereByModel<DeviceTaskDetailDTO, device_interactive_task_detail>(search, ExecDetail, "");
                filter = search.QueryModel;
            }

            // The task-id condition runs in the database query, and the QueryModel then filters
            // the fetched list in memory. Grouping gives each task id its matching detail rows,
            // and a task with no row left after filtering gets no key.
            return repo.GetByQuery<device_interactive_task_detail>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID), true).AsQueryable().Where(filter).GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID).ToDictionary(n => n.Key, n =>
             {
                 ITaskData[] res = n.ToArray();
                 return res;
             }
             );
        }

        /// <summary>The locations of the registered detail rows, else of every detail row.</summary>
        public override List<string> GetTaskLocs()
        {
            return GetDetails().Select(n => n.LOC).Distinct().ToList();
        }

        /// <summary>The device tasks (the headers of the detail rows) of the ids, by id.</summary>
        public override Dictionary<string, object> GetTaskOrderMap(List<string> orderIds)
        {
            return repo.GetByQuery<device_interactive_task>(n => orderIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID), true)
                .ToDictionary(n => n.DEVICE_INTERACTIVE_TASK_ID, n => (object)n);
        }

        /// <summary>The detail rows at the locations that match the filter (registered rows when given, else read).</summary>
        public override ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter)
        {
            var q = GetDetails(n => locIds.Contains(n.LOC)).AsQueryable();
            if (filter != null)
            {
                // The caller's condition items are wrapped in a QueryModel and applied in memory,
                // after the location check.
                q = q.Where(new QueryModel { Items = filter });
            }
            return q.ToArray();
        }

        private List<device_interactive_task_detail> GetDetails(Expression<Func<device_interactive_task_detail, bool>> where = null)
        {
            // Only the device_interactive_task_detail items in Datas are used, and the predicate
            // is compiled so it can run over them in memory.
            if (Datas != null && Datas.Length > 0)
            {
                var datas = Datas.OfType<device_interactive_task_detail>();
                return (where == null ? datas : datas.Where(where.Compile())).ToList();
            }
            // With nothing held in Datas, the predicate goes to the database. When no predicate is
            // given, one that accepts every row is used.
            return repo.GetByQuery<device_interactive_task_detail>(where ?? (n => true), true);
        }
    }
}
