/*
 * Serves shipping pick details whose order status is Picked to the device-task flow, by location,
 * by task and by order. GetSearch supplies the shared condition for GetTaskLocs and GetTasksByLoc.
 * GetTaskDataMap applies the Picked status again, and it narrows to ExecDetail when
 * SetTaskDataQuery was called earlier. Filter is not overridden, so calling it reaches the base
 * method, which throws.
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
    //拆分表任务【出库拣货】
    public class OutboundPickTaskDataRepository : TaskDataRepositoryBase
    {
        private CrudRepositoryBase repo;
        public OutboundPickTaskDataRepository(CrudRepositoryBase repo, IWmsWorkContext unity)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 任务货位查询
        /// </summary>
        public override List<string> GetTaskLocs()
        {
            // Each LOC of a matching row is returned once.
            return GetSearch()
                 .Select(n => n.LOC).Distinct().ToList();
        }

        public override ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter)
        {
            // An empty locIds list gives an empty array. A null filter adds no condition.
            var q = GetSearch(n => locIds.Contains(n.LOC), filter).ToArray();
            return q;
        }

        private IQueryable<shipping_pick_detail> GetSearch(Expression<Func<shipping_pick_detail, bool>> where = null, List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> filter = null)
        {
            // Unlike a New-status search, this one looks only at Picked rows that still carry
            // IS_CREATE_DEVICE_TASK "Y" and an empty EQUIPMENT_CODE.
            var query = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.ORDER_STATUS_SC == DTO.Enum.OrderStatus.Picked && n.IS_CREATE_DEVICE_TASK == "Y"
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
            // ToDictionary throws on a repeated SHIPPING_ORDER_ID. Ids with no order are left out.
            return repo.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID))
                          .ToDictionary(n => n.SHIPPING_ORDER_ID, n => (object)n);
        }

        public override Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> orderIds)
        {
            // An empty model, so the Where below narrows nothing unless ExecDetail was set.
            QueryModel exparr = new QueryModel();
            if (ExecDetail != null)
            {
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

            // Rows are restricted to Picked status here too, and then grouped by
            // DEVICE_INTERACTIVE_TASK_ID. A requested task id without rows has no key.
            return repo.GetByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)
                                            && n.ORDER_STATUS_SC == DTO.Enum.OrderStatus.Picked)
                .AsQueryable()
                .Where(exparr)
                .GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID)
                .ToDictionary(n => n.Key, n => (ITaskData[])n.ToArray());
        }
    }
}
