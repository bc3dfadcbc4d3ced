/*
 * Builds option lists for a pick-task screen from open wave pick work. Every method resolves
 * shipping order ids through IShippingOrderService.SearcVIds, keeps pick task detail rows in
 * OrderStatus.New whose WAVE_PICK_TASK_DETAIL_UDF5 equals "开放", and derives its values from those
 * rows. The values are pick areas, pick zones, route or SO_UDF5 values, or destination warehouses.
 * Areas, zones and warehouses come back as NameRef id/name pairs cast to object; routes come back
 * as plain strings.
 */
using Autofac;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.Text;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.EFCore;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.StatusNotify;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class CFBService : AppServiceBase
    {
        /// <summary>
        /// 搜索任务区域
        /// </summary>
        /// <param name="orderFilter"></param>
        /// <param name="detailFilter"></param>
        /// <param name="isUserAreaAuth">是否使用用户区域权限数据</param>
        /// <returns></returns>
        public List<object> SearchTaskAreas(QueryModel orderFilter, QueryModel detailFilter, bool isUserAreaAuth = false)
        {
            var whconfig = this.Resolve<WHConfigQueryDTO>();
            var searchParameters = new SearchParameters();
            var svc = this.Resolve<IShippingOrderService>();
            // With a null orderFilter no IN condition is added, so every area is listed, limited
            // only by page size and the optional user authorization filter.
            if (orderFilter != null)
            {
                var ids = svc.SearcVIds(orderFilter);
                // Only the task ids are taken here. The next query then reads every detail row of
                // those tasks, so a task matched by one row contributes the pick areas of all its
                // rows.
                var taskIds = repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => ids.Contains(n.SHIPPING_ORDER_ID) && n.PICK_STATUS == OrderStatus.New && n.WAVE_PICK_TASK_DETAIL_UDF5 == "开放").Where(detailFilter, "").Select(n => n.TASK_ID).ToList();
                var areaIds = repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(a => taskIds.Contains(a.TASK_ID)).Select(a => a.PICK_AREA).Distinct().ToList();
                searchParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "AREA_ID",
                    Method = QueryMethod.IN,
                    Value = areaIds
                });
            }
            // Results come from a single page, so at most 10000 areas are returned.
            searchParameters.PageInfo.PageSize = 10000;
            if (isUserAreaAuth)
            {
                // Adds the current user's allowed areas or locations to searchParameters before
                // paging.
                CommonMethod.SearchAddAuthAreaOrLoc<area>(searchParameters, whconfig);
            }
            // Each area is paired as AREA_ID with AREA_NAME.
            return repo.GetByPage<area>(searchParameters).ToList().Select(n => new SCM.Text.NameRef<string, string>(n.AREA_ID, n.AREA_NAME)).Cast<object>().ToList();
        }

        /// <summary>
        /// 搜索任务区
        /// </summary>
        /// <param name="orderFilter"></param>
        /// <param name="detailFilter"></param>
        /// <param name="isUserAreaAuth">是否使用用户区域权限数据</param>
        /// <returns></returns>
        public List<object> SearchTaskZones(QueryModel orderFilter, QueryModel detailFilter, bool isUserAreaAuth = false)
        {
            var whconfig = this.Resolve<WHConfigQueryDTO>();
            var searchParameters = new SearchParameters();
            var svc = this.Resolve<IShippingOrderService>();
            // As in SearchTaskAreas, a null orderFilter leaves zones unrestricted.
            if (orderFilter != null)
            {
                var ids = svc.SearcVIds(orderFilter);
                var pickTasks = repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => ids.Contains(n.SHIPPING_ORDER_ID) && n.PICK_STATUS == OrderStatus.New && n.WAVE_PICK_TASK_DETAIL_UDF5 == "开放").Where(detailFilter, "");
                // Unlike SearchTaskAreas, only the locations of the filtered rows are used, not
                // every row of their tasks.
                var locs = pickTasks.Select(n => n.PICK_LOC).ToList();
                // Zones are found by mapping pick locations to the location table's ZONE_ID.
                var zoneIds = repo.GetQueryableByQuery<location>(n => locs.Contains(n.LOC)).Select(z => z.ZONE_ID).Distinct().ToList();
                searchParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "ZONE_ID",
                    Method = QueryMethod.IN,
                    Value = zoneIds
                });
            }
            searchParameters.PageInfo.PageSize = 10000;
            if (isUserAreaAuth)
            {
                CommonMethod.SearchAddAuthAreaOrLoc<zone>(searchParameters, whconfig);
            }
            // Zones carry no separate name here, so ZONE_ID serves as both id and label.
            return repo.GetByPage<zone>(searchParameters).ToList().Select(n => new SCM.Text.NameRef<string, string>(n.ZONE_ID, n.ZONE_ID)).Cast<object>().ToList();
        }

        /// <summary>
        /// 获取波次路线配置
        /// </summary>
        /// <param name="orderFilter"></param>
        /// <param name="type">route路线 casetype缩合类型</param>
        /// <returns></returns>
        public List<string> GetWaveRouteInfo(QueryModel orderFilter, string type)
        {
            var shippingSvc = this.Resolve<IShippingOrderService>();
            // orderFilter is passed on without the null check the search methods make.
            var ids = shippingSvc.SearcVIds(orderFilter);
            // The ids may repeat, which does not affect the Contains test below.
            var shippingOrderIds = repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => ids.Contains(n.SHIPPING_ORDER_ID) && n.PICK_STATUS == OrderStatus.New && n.WAVE_PICK_TASK_DETAIL_UDF5 == "开放")
              .Select(n => n.SHIPPING_ORDER_ID).ToList();
            // type "route" selects ROUTE and any other value selects SO_UDF5. Blank values are
            // dropped after Distinct, so each non-empty value appears once.
            return repo.GetQueryableByQuery<v_shipping_list>().Where(a => shippingOrderIds.Contains(a.SHIPPING_ORDER_ID))
                .Select(n => type == "route" ? n.ROUTE : n.SO_UDF5).Distinct().Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>
        /// 获取目的地仓库信息
        /// </summary>
        /// <param name="orderFilter"></param>
        /// <returns></returns>
        public List<object> GetWhInfo(QueryModel orderFilter)
        {
            var whconfig = this.Resolve<WHConfigQueryDTO>();
            // The warehouse list is loaded in full so names can be looked up in memory below.
            var whlist = CommonMethod.GetWhconfigs().ToList();

            var shippingSvc = this.Resolve<IShippingOrderService>();
            var ids = shippingSvc.SearcVIds(orderFilter);
            var shippingOrderIds = repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => ids.Contains(n.SHIPPING_ORDER_ID) && n.PICK_STATUS == OrderStatus.New && n.WAVE_PICK_TASK_DETAIL_UDF5 == "开放")
              .Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Warehouse ids are materialized with ToList before naming, so the name lookup runs in
            // memory. An id missing from whlist keeps itself as its name; for example, a
            // DEST_WH_ID "W1" with no matching WH_GID yields the pair ("W1", "W1").
            return repo.GetQueryableByQuery<shipping_order>().Where(a => shippingOrderIds.Contains(a.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(a.DEST_WH_ID))
                .Select(a => a.DEST_WH_ID).Distinct().ToList()
                .Select(n => new SCM.Text.NameRef<string, string>(n, whlist.Where(w => w.WH_GID == n).Select(w => w.WH_NAME).FirstOrDefault() ?? n))
                .Cast<object>().ToList();
        }
    }
}
