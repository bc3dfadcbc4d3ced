/*
 * Reads inventory-move pick details that still wait for a device task, and hands them to the
 * device-task flow by location, by task and by order. GetSearch holds the base condition that
 * GetTaskLocs and GetTasksByLoc share. GetTaskDataMap looks rows up by order and task id instead.
 * If SetTaskDataQuery was called on the base class first, it narrows those rows to the one
 * ExecDetail. Filter keeps only the rows that a list of task details names.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public class InvMoveAllocateTaskDataRepository : TaskDataRepositoryBase
    {
        private CrudRepositoryBase repo;

        public InvMoveAllocateTaskDataRepository(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public override List<string> GetTaskLocs()
        {
            var query = GetSearch();
            // Both location columns count. LOC values and non-empty PHYSICS_ACTUAL_LOC values are
            // each read into a list, and Union then drops repeats, so LOC {A,B} and physical {B,C}
            // give A, B, C.
            return query.Select(n => n.LOC).Distinct().ToList()
                .Union(query.Where(n => !string.IsNullOrEmpty(n.PHYSICS_ACTUAL_LOC)).Select(n => n.PHYSICS_ACTUAL_LOC).Distinct().ToList())
                .ToList();
        }

        public override ITaskData[] GetTasksByLoc(List<string> locIds, List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> filter)
        {
            // An empty locIds list matches no row and gives an empty array. A null filter adds no
            // condition.
            var q = GetSearch(n => locIds.Contains(n.LOC), filter).ToArray();
            return q;
        }

        private IQueryable<inv_move_pick_detail> GetSearch(Expression<Func<inv_move_pick_detail, bool>> where = null, List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> filter = null)
        {
            // Every query starts from this condition: status New, IS_CREATE_DEVICE_TASK "Y" and an
            // empty EQUIPMENT_CODE. The optional where and filter can only narrow it further.
            var query = repo.GetQueryableByQuery<inv_move_pick_detail>(n => n.MOVE_STATUS_SC == DTO.Enum.InvMoveStatus.New && n.IS_CREATE_DEVICE_TASK == "Y"
                                                                        && n.EQUIPMENT_CODE == "");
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

        public override Dictionary<string, object> GetTaskOrderMap(List<string> moveIds)
        {
            // Order ids with no inv_move row get no key. ToDictionary throws if two rows share a
            // MOVE_ID.
            return repo.GetByQuery<inv_move>(n => moveIds.Contains(n.MOVE_ID))
                .ToDictionary(n => n.MOVE_ID, n => (object)n);
        }

        public override Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> moveIds)
        {
            // The model starts empty, so without ExecDetail the Where below adds no condition.
            QueryModel exparr = new QueryModel();
            if (ExecDetail != null)
            {
                // Copies the execution detail onto a pick-detail shape so that its fields can
                // become query conditions. A missing DETAIL_LINE_ID becomes 0.
                var param = new inv_move_pick_detail
                {
                    MOVE_ID = ExecDetail.ORDER_ID,
                    OWNER_ID = ExecDetail.OWNER_ID,
                    SKU_ID = ExecDetail.SKU_ID,
                    SKU_NAME = ExecDetail.SKU_NAME,
                    LOC = ExecDetail.LOC,
                    LPN_ID = ExecDetail.LPN_ID,
                    CASE_ID = ExecDetail.CASE_ID,
                    LINE_ID = ExecDetail.DETAIL_LINE_ID.GetValueOrDefault(),
                    GUID = ExecDetail.DETAIL_ID
                };
                var sp = new SearchParameters();
                // Builds conditions from param into sp.QueryModel, which replaces the empty model.
                CommonMethod.GetSqlWhereByModel<inv_move_pick_detail, inv_move_pick_detail>(sp, param, "", true, true, false, true, null, false);
                exparr = sp.QueryModel;
            }

            // Rows are grouped by DEVICE_INTERACTIVE_TASK_ID, so a requested task id with no
            // matching rows is absent from the result.
            return repo.GetByQuery<inv_move_pick_detail>(n => moveIds.Contains(n.MOVE_ID) && taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID))
                .AsQueryable()
                .Where(exparr)
                .GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID)
                .ToDictionary(n => n.Key, n => (ITaskData[])n.ToArray());
        }

        public override ITaskData[] Filter(ITaskData[] data, List<device_interactive_task_detail> taskDetails)
        {
            // Each item is cast with as, so data must hold inv_move_pick_detail rows. A row is
            // kept when some task detail has the same MOVE_ID as ORDER_ID and the same GUID as
            // DETAIL_ID, and input order is kept.
            return data.Select(n => n as inv_move_pick_detail)
                .ToList().Where(n => taskDetails.Any(m => n.MOVE_ID == m.ORDER_ID && n.GUID == m.DETAIL_ID)).ToArray();
        }
    }
}
