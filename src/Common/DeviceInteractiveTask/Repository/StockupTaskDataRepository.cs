/*
 * Reads shipping stock-up detail rows that are waiting for device tasks. Location queries start
 * from rows whose create-device-task flag equals the base class's GenerateDeviceTaskSign and whose
 * EQUIPMENT_CODE is empty, minus finished statuses. Task lookups instead fetch rows by order id
 * and task id, optionally narrowed by the execution detail set on the base. Filter then keeps only
 * the rows that match a given task detail.
 */
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Extentions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.BaseModel;
using SCM.WMS7.Model.TaskData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework.EntityFramworkCore;
using SCM.WMS7.Model.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.BaseModelCollection;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository
{
    public class StockupTaskDataRepository : TaskDataRepositoryBase
    {
        private CrudRepositoryBase repo;
        public StockupTaskDataRepository(CrudRepositoryBase repo, IWmsWorkContext unity)
            : base()
        {
            this.repo = repo;
        }

        public override List<string> GetTaskLocs()
        {
            return GetSearch().Select(n => n.LOC).Distinct().ToList();
        }

        public override ITaskData[] GetTasksByLoc(List<string> locIds, List<ConditionItem> filter)
        {
            // The location list and the optional condition items are both applied on top of the
            // pending-row query.
            var ret = GetSearch(n => locIds.Contains(n.LOC), filter).ToArray();
            return ret;
        }

        private IQueryable<shipping_stockup_detail> GetSearch(Expression<Func<shipping_stockup_detail, bool>> where = null, List<ConditionItem> filter = null)
        {
            IQueryable<shipping_stockup_detail> search = repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.IS_CREATE_DEVICE_TASK == GenerateDeviceTaskSign && n.EQUIPMENT_CODE == string.Empty, false);
            search = FilterStatus(search);
            if (where != null)
            {
                search = search.Where(where);
            }
            if (filter != null)
            {
                search = search.Where(new QueryModel() { Items = filter });
            }
            return search;
        }

        private IQueryable<shipping_stockup_detail> FilterStatus(IQueryable<shipping_stockup_detail> search)
        {
            // By default, partially stocked, stocked and closed rows are all excluded. With
            // IsFilterCompleteStatus, only stocked and closed rows are excluded, so partially
            // stocked rows stay available.
            int[] status = new int[]{OrderStockupStatus.PartStockup, OrderStockupStatus.Stockup, OrderStockupStatus.Closed};
            if(IsFilterCompleteStatus)
            {
                status = new int[] { OrderStockupStatus.Stockup, OrderStockupStatus.Closed };
            }
            search = search.Where(n => !status.Contains(n.STOCKUP_STATUS_SC));
            return search;
        }

        public override Dictionary<string, object> GetTaskOrderMap(List<string> orderIds)
        {
            // Orders are keyed by SHIPPING_ORDER_ID and boxed as object to fit the base signature.
            return repo.GetByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToDictionary(n => n.SHIPPING_ORDER_ID, n => (object)n);
        }

        public override Dictionary<string, ITaskData[]> GetTaskDataMap(List<string> taskIds, List<string> orderIds)
        {
            QueryModel model = new QueryModel();
            // When an execution detail is set, its order, owner, SKU, location, LPN, case and line
            // values are copied into a sample row. That row is turned into a query model, so only
            // rows matching that detail are returned.
            if(ExecDetail != null)
            {
                var search = new shipping_stockup_detail()
                {
                    SHIPPING_ORDER_ID = ExecDetail.ORDER_ID,
                    OWNER_ID = ExecDetail.OWNER_ID,
                    SKU_ID = ExecDetail.SKU_ID,
                    SKU_NAME = ExecDetail.SKU_NAME,
                    LOC = ExecDetail.LOC,
                    LPN_ID = ExecDetail.LPN_ID,
                    CASE_ID = ExecDetail.CASE_ID,
                    ORDER_LINE_ID = ExecDetail.ORDER_LINE_ID.GetValueOrDefault(),
                    LINE_ID = ExecDetail.DETAIL_LINE_ID.GetValueOrDefault()
                };
                var searchParam = new SearchParameters();
                CommonMethod.GetSqlWhereByModel<shipping_stockup_detail, shipping_stockup_detail>(searchParam, search, "", true, true, false, true, null, false);
                model = searchParam.QueryModel;
            }
            // Rows must match both an order id and a task id. Results are grouped per
            // DEVICE_INTERACTIVE_TASK_ID, so tasks without matching rows are absent from the map.
            return repo.GetByQuery<shipping_stockup_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)
                && taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)).AsQueryable().Where(model).GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID)
                .ToDictionary(n => n.Key, n => (ITaskData[])n.ToArray());
        }

        public override ITaskData[] Filter(ITaskData[] data, List<device_interactive_task_detail> taskDetails)
        {
            // A row is kept when some task detail has the same order id and a DETAIL_LINE_ID equal
            // to the row's LINE_ID.
            var ret = data.Select(n => (n as shipping_stockup_detail)).ToList().Where(n => taskDetails.Any(m => n.SHIPPING_ORDER_ID == m.ORDER_ID && n.LINE_ID == m.DETAIL_LINE_ID)).ToArray();
            return ret;
        }
    }
}
