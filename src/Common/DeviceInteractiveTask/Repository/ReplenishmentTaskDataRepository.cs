/*
 * Supplies replenishment rows to the device-interactive task flow, always reading the
 * replenishment table. GetTaskLocs and GetTasksByLoc both go through GetSearch and use FROM_LOC as
 * the task location. GetTaskOrderMap keys replenishment records by REPLENISHMENT_ID,
 * GetTaskDataMap groups rows by device task id, and Filter matches rows by order id alone.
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
    public class ReplenishmentTaskDataRepository : TaskDataRepositoryBase
    {
        private CrudRepositoryBase repo;
        public ReplenishmentTaskDataRepository(CrudRepositoryBase repo) : base()
        {
            this.repo = repo;
        }


        public override List<string> GetTaskLocs()
        {
            return GetSearch().Select(n => n.FROM_LOC).Distinct().ToList();
        }

        public override ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter)
        {
            return GetSearch(n => locIds.Contains(n.FROM_LOC), filter).ToArray();
        }

        private IQueryable<replenishment> GetSearch(System.Linq.Expressions.Expression<Func<replenishment, bool>> where = null, List<ConditionItem> filter = null)
        {
            // The statuses are turned into their names because REPLENISHMENT_STATUS_SC is compared
            // as a string.
            string[] validStatus = new string[] { ReplenishmentStatus.NewAllocated.ToString(), ReplenishmentStatus.New.ToString() };
            // Besides the status, a row must have IS_CREATE_DEVICE_TASK "Y" and an EQUIPMENT_CODE
            // equal to the empty string.
            var q = repo.GetQueryableByQuery<replenishment>(n => validStatus.Contains(n.REPLENISHMENT_STATUS_SC)
              && n.IS_CREATE_DEVICE_TASK == "Y" && n.EQUIPMENT_CODE == "");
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

        public override Dictionary<string, object> GetTaskOrderMap(List<string> replenishmentIds)
        {
            var replenishments = repo.GetByQuery<replenishment>(n => replenishmentIds.Contains(n.REPLENISHMENT_ID));
            // ToDictionary throws if two records share a REPLENISHMENT_ID, and ids with no record
            // are absent.
            return replenishments.ToDictionary(n => n.REPLENISHMENT_ID, n => (object)n);
        }

        public override Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> replenishmentIds)
        {
            var filter = new QueryModel();
            // When ExecDetail is set, its order, owner, SKU, location, LPN and case fields fill a
            // probe replenishment, whose values then become extra conditions.
            if (ExecDetail != null)
            {
                var repl = new replenishment
                {
                    REPLENISHMENT_ID = ExecDetail.ORDER_ID,
                    OWNER_ID = ExecDetail.OWNER_ID,
                    SKU_ID = ExecDetail.SKU_ID,
                    SKU_NAME = ExecDetail.SKU_NAME,
                    FROM_LOC = ExecDetail.LOC,
                    FROM_LPN_ID = ExecDetail.LPN_ID,
                    FROM_CASE_ID = ExecDetail.CASE_ID,
                };
                var param = new SearchParameters();
                param.GetSqlWhereByModel(repl, addWithoutWhere: true);
                filter = param.QueryModel;
            }
            // Unlike GetSearch, no status condition applies here, so rows in any status that are
            // linked to the given tasks are returned, grouped by DEVICE_INTERACTIVE_TASK_ID.
            return repo.GetByQuery<replenishment>(n => replenishmentIds.Contains(n.REPLENISHMENT_ID) && taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)).AsQueryable().Where(filter).GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID).ToDictionary(n => n.Key, n =>
            {
                ITaskData[] datas = n.ToArray();
                return datas;
            });          
        }

        public override ITaskData[] Filter(ITaskData[] data, List<device_interactive_task_detail> taskDetails)
        {            
            var replenishments = data.Select(n => n as replenishment).ToList();
            // Matching uses the order id only: a detail with ORDER_ID R1 keeps every R1 row,
            // whatever its line, and the set merges repeated ids.
            var ids = taskDetails.Select(n => n.ORDER_ID).ToHashSet();
            var datas = replenishments.Where(n => ids.Contains(n.REPLENISHMENT_ID)).ToArray();                
            return datas;
        }
    }
}
