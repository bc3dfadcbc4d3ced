/*
 * Serves device_interactive_task_detail rows straight from the in-memory Datas, with no database
 * reads. Location lookups query Datas by LOC through GetSearch, while the order and data maps
 * return Master and the whole of Datas for every id they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.DO;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.TaskData;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public class SaveTaskDataRepository : TaskDataRepositoryBase
    {
        private CrudRepositoryBase repo;
        public SaveTaskDataRepository(CrudRepositoryBase repo) : base()
        {
            this.repo = repo;
        }

        public override List<string> GetTaskLocs()
        {
            return GetSearch().Select(n => n.LOC).Distinct().ToList();
        }


        public override ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter)
        {
            return GetSearch(n => locIds.Contains(n.LOC), filter).ToArray();
        }

        private IQueryable<device_interactive_task_detail> GetSearch(System.Linq.Expressions.Expression<Func<device_interactive_task_detail, bool>> where = null, List<ConditionItem> filter = null)
        {
            // Items that are not device_interactive_task_detail become null through the as cast.
            var q = Datas.Select(s => s as device_interactive_task_detail).AsQueryable();
            if (where != null)
            {
                q = q.Where(where);
            }
            if (filter != null)
            {
                q = q.Where(new QueryModel
                {
                    Items = filter
                });
            }
            return q;
        }

        public override Dictionary<string, object> GetTaskOrderMap(List<string> orderIds)
        {
            // Every order id maps to the same Master object, and duplicate ids make ToDictionary
            // throw.
            return orderIds.ToDictionary(k => k, v => (object)Master);
        }

        public override Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> orderIds)
        {
            // Each task id gets a fresh array holding all of Datas, so with task ids T1 and T2
            // both keys list the same rows.
            return taskIds.ToDictionary(k => k, v => Datas.Select(s => (ITaskData)(s as device_interactive_task_detail)).ToArray());
        }
    }
}
