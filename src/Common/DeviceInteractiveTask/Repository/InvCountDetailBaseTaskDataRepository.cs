/*
 * Serves inv_count_detail rows of a single detail type as device task data. Candidates for new
 * device tasks are rows in status New, of this type, flagged IS_CREATE_DEVICE_TASK "Y", and
 * matching the EQUIPMENT_CODE condition. The location list and the per-location lookup both build
 * on that query. GetTaskOrderMap returns inv_count headers by id. GetTaskDataMap groups the detail
 * rows of given counts and tasks by device task id, optionally narrowed by ExecDetail. Subclasses
 * choose the detail type through the constructor.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Error.Handle;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.BLL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public abstract class InvCountDetailBaseTaskDataRepository : TaskDataRepositoryBase
    {
        private CrudRepositoryBase repo;
        private string detailType;
        public InvCountDetailBaseTaskDataRepository(CrudRepositoryBase repo, string detailType)
        {
            this.repo = repo;
            this.detailType = detailType;
        }

        /// <summary>
        /// This constructor leaves detailType unset.
        /// </summary>
        protected InvCountDetailBaseTaskDataRepository(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public override List<string> GetTaskLocs()
        {
            // Each location appears once, however many candidate rows it holds.
            return GetSearch().Select(n => n.LOC).Distinct().ToList();
        }

        #region 获取任务
        public override ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter)
        {
            ITaskData[] res = GetSearch(n => locIds.Contains(n.LOC), filter).ToArray();
            return res;
        }

        private IQueryable<inv_count_detail> GetSearch(Expression<Func<inv_count_detail, bool>> where = null, List<ConditionItem> filter = null)
        {
            // The base query stays an IQueryable, so the location predicate and the dynamic filter
            // added below are composed onto it before it runs.
            var query = repo.GetQueryableByQuery<inv_count_detail>(n => n.INVCOUNT_STATUS_SC == InvCountStatus.New
                                                                     && n.INVCOUNT_DETAIL_TYPE == detailType
                                                                     && n.IS_CREATE_DEVICE_TASK == "Y"
                                                                     && n.EQUIPMENT_CODE == "", false);
            if (where != null)
            {
                query = query.Where(where);
            }
            if (filter != null)
            {
                query = query.Where(new QueryModel { Items = filter });
            }
            return query;
        }
        #endregion

        public override Dictionary<string, object> GetTaskOrderMap(List<string> orderIds)
        {
            return repo.GetByQuery<inv_count>(n => orderIds.Contains(n.INVCOUNT_ID), true).ToDictionary(n => n.INVCOUNT_ID, n => (object)n);
        }

        #region 盘点任务
        public override Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> orderIds)
        {
            QueryModel filter = new QueryModel();
            if (ExecDetail != null)
            {
                // ExecDetail is copied into an inv_count_detail so its fields can become query
                // conditions. Empty LPN_ID and CASE_ID are passed as null, and a missing
                // DETAIL_LINE_ID becomes 0.
                inv_count_detail queryOrderDTO = new inv_count_detail
                {
                    INVCOUNT_ID = ExecDetail.ORDER_ID,
                    OWNER_ID = ExecDetail.OWNER_ID,
                    SKU_ID = ExecDetail.SKU_ID,
                    SKU_NAME = ExecDetail.SKU_NAME,
                    LOC = ExecDetail.LOC,
                    LPN_ID = string.IsNullOrEmpty(ExecDetail.LPN_ID) ? null : ExecDetail.LPN_ID,
                    CASE_ID = string.IsNullOrEmpty(ExecDetail.CASE_ID) ? null : ExecDetail.CASE_ID,
                    LINE_ID = ExecDetail.DETAIL_LINE_ID.GetValueOrDefault()

                };
                var search = new SearchParameters();
                CommonMethod.GetSqlWhereByModel<inv_count_detail, inv_count_detail>(search, queryOrderDTO, "");
                filter = search.QueryModel;
            }
            // The count ids, detail type and task ids are checked in the database query. The
            // ExecDetail filter is then applied to the fetched list, and the remaining rows are
            // grouped by DEVICE_INTERACTIVE_TASK_ID.
            return repo.GetByQuery<inv_count_detail>(n => orderIds.Contains(n.INVCOUNT_ID) && n.INVCOUNT_DETAIL_TYPE == detailType && taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID), true).AsQueryable().Where(filter).GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID).ToDictionary(n => n.Key, n =>
            {
                ITaskData[] res = n.ToArray();
                return res;
            }
            );
        }
        #endregion
    }
}
