/*
 * Supplies putaway task rows to the device-interactive task flow, either from rows already held in
 * Datas or from putaway_task_detail records. GetTaskLocs and GetTasksByLoc use Datas when it is
 * non-empty and starts with a putaway_task_detail, and otherwise use GetSearch. GetTaskOrderMap
 * and GetTaskDataMap always read the database, and Filter narrows a row set to given task details.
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
    public class PutawayTaskDataRepository : TaskDataRepositoryBase
    {
        private CrudRepositoryBase repo;
        public PutawayTaskDataRepository(CrudRepositoryBase repo) : base()
        {
            this.repo = repo;
        }

        public override List<string> GetTaskLocs()
        {
            // Preloaded putaway Datas take priority over the database, so locations come from the
            // data already handed in when it is non-empty and of the putaway type.
            var puttawayDatas = Datas?.Select(n => n as putaway_task_detail).ToList();
            // Only the first element's type is checked, and the puttawayDatas list built above is
            // used only in this branch.
            if (Datas != null && Datas.Length > 0 && Datas[0] is putaway_task_detail)
            {
                return puttawayDatas.Select(n => n.SUGGEST_LOC).Distinct().ToList();
            }
            return GetSearch().Select(n => n.SUGGEST_LOC).Distinct().ToList();
        }

        public override ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter)
        {
            if (Datas != null && Datas.Length > 0 && Datas[0] is putaway_task_detail)
            {
                // On the in-memory path, a row is kept only if its SUGGEST_LOC is one of locIds;
                // for example, locIds [A1] keeps only rows suggested for A1.
                IEnumerable<putaway_task_detail> q = Datas.Cast<putaway_task_detail>().Where(n => locIds.Contains(n.SUGGEST_LOC));
                if (filter != null)
                {
                    // AsQueryable lets the ConditionItem list that is used against the database
                    // also run over the in-memory rows.
                    q = q.AsQueryable().Where(new QueryModel
                    {
                        Items = filter
                    });
                }
                return q.ToArray();
            }
            return GetSearch(n => locIds.Contains(n.SUGGEST_LOC), filter).ToArray();
        }

        /// <summary>
        /// Builds a deferred query, so the optional Where clauses combine with the base condition
        /// and nothing runs until the caller materialises it.
        /// </summary>
        private IQueryable<putaway_task_detail> GetSearch(System.Linq.Expressions.Expression<Func<putaway_task_detail, bool>> where = null, List<ConditionItem> filter = null)
        {
            // The base set is Processing rows flagged IS_CREATE_DEVICE_TASK "Y" whose
            // EQUIPMENT_CODE equals the empty string.
            var q = repo.GetQueryableByQuery<putaway_task_detail>(n => n.PT_STATUS_SC == PutawayStatus.Processing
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

        public override Dictionary<string, object> GetTaskOrderMap(List<string> receiptIds)
        {
            // Each receipt found gives one entry, and ids with no receipt are absent. ToDictionary
            // throws if two rows share a RECEIPT_ID.
            var receipts = repo.GetByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID));
            return receipts.ToDictionary(n => n.RECEIPT_ID, n => (object)n);
        }

        public override Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> receiptIds)
        {
            var filter = new QueryModel();
            
            if (ExecDetail != null)
            {
                // When ExecDetail is set, the default empty QueryModel is replaced by conditions
                // built from this probe row. A null DETAIL_LINE_ID becomes 0 through
                // GetValueOrDefault.
                var putaway = new putaway_task_detail
                {
                    RECEIPT_ID = ExecDetail.ORDER_ID,
                    OWNER_ID = ExecDetail.OWNER_ID,
                    SKU_ID = ExecDetail.SKU_ID,
                    SKU_NAME = ExecDetail.SKU_NAME,
                    LOC = ExecDetail.LOC,
                    LPN_ID = ExecDetail.LPN_ID,
                    CASE_ID = ExecDetail.CASE_ID,
                    RECEIPT_LINE_ID = ExecDetail.DETAIL_LINE_ID.GetValueOrDefault(),
                    GUID = ExecDetail.DETAIL_ID
                };
                var param = new SearchParameters();
                param.GetSqlWhereByModel(putaway, addWithoutWhere: true);
                filter = param.QueryModel;
            }

            // Rows are limited to the given receipts and tasks and to Processing status before the
            // filter is applied. They are then grouped so that each DEVICE_INTERACTIVE_TASK_ID
            // maps to its rows, and tasks with no rows get no key.
            return repo.GetByQuery<putaway_task_detail>(n => receiptIds.Contains(n.RECEIPT_ID)
            && taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID) && n.PT_STATUS_SC == PutawayStatus.Processing).AsQueryable().Where(filter).GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID).ToDictionary(n => n.Key, n =>
            {
                ITaskData[] datas = n.ToArray();
                return datas;
            });          
        }


        public override ITaskData[] Filter(ITaskData[] data, List<device_interactive_task_detail> taskDetails)
        {
            // A row survives only if some task detail has ORDER_ID equal to its RECEIPT_ID and
            // DETAIL_LINE_ID equal to its PT_LINE_ID.
            var datas = data.Select(n => n as putaway_task_detail).ToList().Where(n => taskDetails.Any(m => n.RECEIPT_ID == m.ORDER_ID && n.PT_LINE_ID == m.DETAIL_LINE_ID)).ToArray();
            return datas;
        }
    }
}
