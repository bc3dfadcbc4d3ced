/*
 * Reads shipping pick details that still wait for a device task, and serves them to the
 * device-task flow by location, by task and by order. GetSearch holds the base condition that
 * GetTaskLocs and GetTasksByLoc share. GetTaskDataMap looks rows up by order and task id. If
 * SetTaskDataQuery was called on the base class first, it narrows those rows to the one
 * ExecDetail. Filter keeps the rows that given task details point to.
 */
using Quantum.Framework;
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
    public class OutboundAllocateTaskDataRepository : TaskDataRepositoryBase
    {
        private CrudRepositoryBase repo;

        public OutboundAllocateTaskDataRepository(CrudRepositoryBase repo, IWmsWorkContext unity)
        {
            this.repo = repo;
        }

        public override List<string> GetTaskLocs()
        {
            // Only the LOC column is read, and Distinct leaves each location once.
            return GetSearch()
                .Select(n => n.LOC).Distinct().ToList();
        }

        public override ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter)
        {
            // An empty locIds list gives an empty array. A null filter is skipped in GetSearch.
            var q = GetSearch(n => locIds.Contains(n.LOC), filter).ToArray();
            return q;
        }

        private IQueryable<shipping_pick_detail> GetSearch(Expression<Func<shipping_pick_detail, bool>> where = null, List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> filter = null)
        {
            // Base condition for every search: order status New, IS_CREATE_DEVICE_TASK "Y" and an
            // empty EQUIPMENT_CODE. where and filter are added on top of it.
            var query = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.ORDER_STATUS_SC == DTO.Enum.OrderStatus.New && n.IS_CREATE_DEVICE_TASK == "Y"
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

        public override Dictionary<string, object> GetTaskOrderMap(List<string> orderIds)
        {
            // The result is keyed by SHIPPING_ORDER_ID. An id without an order gets no key, and a
            // repeated id makes ToDictionary throw.
            return repo.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID))
                .ToDictionary(n => n.SHIPPING_ORDER_ID, n => (object)n);
        }

        public override Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> orderIds)
        {
            // The model stays empty when no ExecDetail was set, and then the Where below filters
            // nothing.
            QueryModel exparr = new QueryModel();
            if (ExecDetail != null)
            {
                // A missing ORDER_LINE_ID becomes 0 here, and the detail id goes into PICK_ID.
                var param = new shipping_pick_detail
                {
                    SHIPPING_ORDER_ID = ExecDetail.ORDER_ID,
                    OWNER_ID = ExecDetail.OWNER_ID,
                    SKU_ID = ExecDetail.SKU_ID,
                    SKU_NAME = ExecDetail.SKU_NAME,
                    LOC = ExecDetail.LOC,
                    LPN_ID = ExecDetail.LPN_ID,
                    CASE_ID = ExecDetail.CASE_ID,
                    ORDER_LINE_ID = ExecDetail.ORDER_LINE_ID.GetValueOrDefault(),
                    PICK_ID = ExecDetail.DETAIL_ID
                };
                var sp = new SearchParameters();
                // Builds conditions from param into sp.QueryModel, which replaces the empty model.
                CommonMethod.GetSqlWhereByModel<shipping_pick_detail, shipping_pick_detail>(sp, param, "", true, true, false, true, null, false);
                exparr = sp.QueryModel;
            }

            // Grouping by DEVICE_INTERACTIVE_TASK_ID means task ids without matching rows do not
            // appear as keys.
            return repo.GetByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID))
                .AsQueryable()
                .Where(exparr)
                .GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID)
                .ToDictionary(n => n.Key, n => (ITaskData[])n.ToArray());
        }

        public override ITaskData[] Filter(ITaskData[] data, List<device_interactive_task_detail> taskDetails)
        {
            // Items are cast with as, so data must hold shipping_pick_detail rows. A row stays
            // when some task detail matches both SHIPPING_ORDER_ID to ORDER_ID and PICK_ID to
            // DETAIL_ID.
            return data.Select(n => n as shipping_pick_detail)
                .ToList().Where(n => taskDetails.Any(m => n.SHIPPING_ORDER_ID == m.ORDER_ID && n.PICK_ID == m.DETAIL_ID)).ToArray();
        }
    }
}
