/*
 * Serves warehouse mobile screens by turning caller filters into QueryModel conditions, narrowing
 * repository queries with them, then shaping the materialised rows in memory. Task lookup first
 * resolves matching waves and grid ports, fetches the user's tasks through WavePickTaskService,
 * and enriches each task with its wave's totals and status name. Whole-vehicle shipping is handed
 * to WholeShippingProcessor, and putaway location suggestion runs inside a named warehouse lock.
 * Production shifts are matched by the area of a location's zone, and loading-list lines are
 * regrouped by caller-chosen fields with their quantities summed.
 */
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Dapper;
using FunctionStatusProxyService;
using Quantum.Applications.NoiseReduction;
using Quantum.Applications.QMessager;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.dbRepository;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Interface;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration.solviria;
using SCM.WMS7.Service.IService;
using VELVOVIOPublicModule;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 客户定制业务服务
    /// </summary>
    public partial class SolviriaService : AppServiceBase
    {
        /// <summary>
        /// 获取用户可领取的任务
        /// </summary>
        /// <param name="userId">用户Id</param>
        /// <param name="waveId">波次编号(精确查询)</param>
        /// <param name="waveUdf1">波次自定义1(模糊查询)</param>
        /// <param name="gridPortFilter">格口汇总条件</param>
        /// <returns></returns>
        public List<object> GetUserVTasks(string userId, string waveId = null, string waveUdf1 = null, QueryModel gridPortFilter = null)
        {
            WavePickTaskService service = Unity.Resolve<WavePickTaskService>();

            //构建拣选任务查询参数
            QueryModel taskFilter = new QueryModel();
            // Wave criteria go into taskFilter and are applied to the wave table, not to tasks
            // directly; only the resulting wave IDs reach the task query.
            if (!string.IsNullOrEmpty(waveId))
            {
                taskFilter.Items.Add(new ConditionItem() { Field = "WAVE_ID", Value = waveId });
            }
            if (!string.IsNullOrEmpty(waveUdf1))
            {
                //波次自定义1模糊匹配
                taskFilter.Items.Add(new ConditionItem() { Field = "WAVE_UDF1", Method = QueryMethod.Contains, Value = waveUdf1 });
            }

            // qm is the condition set actually passed to GetUserTasks; it stays empty when neither
            // wave criteria nor a grid port filter are given.
            QueryModel qm = new QueryModel();
            if (gridPortFilter != null)
            {
                //先查出有哪些格口符合条件
                List<string> gridPortIds = repo.GetQueryableByQuery<wave_pick_task_customer_split>().Where(gridPortFilter).Select(s => s.GRID_PORT_ID).Distinct().ToList();
                //构建拣选任务查询参数
                qm.Items.Add(new ConditionItem() { Field = "WAVE_PICK_TASK_UDF1", Method = QueryMethod.StdIn, Value = gridPortIds });
            }

            var waveFilter = new QueryModel();

            // The wave lookup runs only when at least one wave criterion was added, so an empty
            // taskFilter never turns into a wave ID list.
            if (!StringHelper.IsEmpty(taskFilter.Items))
            {
                var waveQuery = repo.GetQueryableByQuery<wave>().Where(taskFilter);
                //拣选任务只要匹配其中一个波次即可
                var waveIds = waveQuery.Select(s => s.WAVE_ID).ToList();
                //构建拣选任务查询参数
                qm.Items.Add(new ConditionItem() { Field = "WAVE_ID", Method = QueryMethod.StdIn, Value = waveIds });
            }

            var tasks = service.GetUserTasks(userId, qm);
            // Returning early skips the wave and status lookups when the user has nothing to
            // claim.
            if (tasks.Count == 0)
            {
                return new List<object>();
            }

            // Waves are read once for all tasks, keyed by WAVE_ID, instead of one query per task.
            List<string> waveIds2 = tasks.Select(s => s.WAVE_ID).Distinct().ToList();
            //查询需要的信息
            var waveQuery2 = repo.GetQueryableByQuery<wave>(w => waveIds2.Contains(w.WAVE_ID), false);
            var wavesList = waveQuery2.Select(s => new
            {
                s.TOTAL_ORDER_QTY,
                s.TOTAL_PICKED_QTY,
                s.WAVE_ID,
                s.WAVE_STATUS_SC,
                s.WAVE_UDF1,
                s.WAVE_UDF2
            }).ToList();

            // Each key is unique, since the wave IDs came from a Distinct list.
            var waveDics = wavesList.ToDictionary(t => t.WAVE_ID, v => v);
            //波次状态枚举
            SysCodeSetting sysStatus = new SysCodeSetting(SysCodeSetting.WAVE_STATUS, this.Unity);

            //返回用户可用的任务
            return tasks.Select(s =>
            {
                var wave = waveDics[s.WAVE_ID];
                return new
                {
                    wave.TOTAL_ORDER_QTY,
                    wave.TOTAL_PICKED_QTY,
                    wave.WAVE_ID,
                    wave.WAVE_STATUS_SC,
                    wave.WAVE_UDF1,
                    wave.WAVE_UDF2,
                    s.TASK_ID,
                    WAVE_STATUS_SC_NAME = sysStatus.GetDetailName(wave.WAVE_STATUS_SC)
                };
            }).Cast<object>().ToList();
        }

        /// <summary>
        /// 获取整车出货-单据信息（按单获取["一单一行"]）
        /// </summary>
        /// <param name="orderFilter">单据查询条件</param>
        /// <param name="detailFilter">明细查询条件</param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> GetWholeShippingOrders(QueryModel orderFilter, QueryModel detailFilter)
        {
            // Order and detail filters are passed through unchanged; the processor builds the
            // one-row-per-order result.
            return Unity.Resolve<WholeShippingProcessor>().GetOrders(orderFilter, detailFilter);
        }

        /// <summary>
        /// 获取整车出货-订单明细信息（按单获取["一单一行"]）
        /// </summary>
        /// <param name="detailFilter">明细查询条件</param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetWholeShippingOrderDetails(QueryModel detailFilter)
        {
            return Unity.Resolve<WholeShippingProcessor>().GetPicks(detailFilter);
        }

        /// <summary>
        /// 整车出货
        /// </summary>
        /// <param name="orderIds"></param>
        public void WholeShipping(List<string> orderIds)
        {
            // Each of the given orders is shipped as a whole vehicle by the processor.
            Unity.Resolve<WholeShippingProcessor>().Shipping(orderIds);
        }

        /// <summary>
        /// 计算推荐库位
        /// </summary>
        /// <param name="request">请求请求数据</param>
        /// <returns>推荐库位信息</returns>
        public string GetSuggestLoc(SuggestLocRequestDTO request)
        {
            // The lock is named "SuggestPutawayLoc" and scoped to the current warehouse, so
            // concurrent suggestions in one warehouse take turns; the using declaration releases
            // it when the method returns.
            using var locker = QuantumLockManagerProxy.GetQuantumLockManager(
                "SuggestPutawayLoc", null, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            // Expire time is 10 × 1000 × 60 = 600,000 units.
            locker.SetExpireTime(10 * 1000 * 60);
            locker.SetWhId(CommonMethod.GetWhGid(this.Unity));
            locker.Lock();
            //推荐库位
            var service = Unity.Resolve<IReceiptService>();
            // Only one location is requested, with candidates evaluated in batches of 500;
            // FirstOrDefault gives null when no location is suggested.
            return service.CalcSuggestLocIds(request, new SuggestLocOptions() { SuggestLocQty = 1, SuggestLocBatchCount = 500 }).LocIds.FirstOrDefault();
        }

        /// <summary>
        /// 搜索生产班次
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        public List<ProductionShiftQueryDTO> SearchProductionShift(string loc)
        {
            //根据库位获取对应的作业区编号
            var cacheLocationData = Unity.Resolve<CacheLocationData>();
            // RegisterZone must run before GetZone, because GetZone reads the zone registered here
            // for the location.
            cacheLocationData.RegisterZone(loc);
            var areaId = cacheLocationData.GetAreaIdByZoneId(cacheLocationData.GetZone().ZONE_ID);
            
            // 获取内存生产班次，遍历包含了该作业区的班次，生产作业区字段（PRODUCTION_SHIFT_UDF1）： |PA01|,|PA02|,|PA03|
            var shifts = repo.GetByQuery<production_shift>(x=> !string.IsNullOrEmpty(x.PRODUCTION_SHIFT_UDF1) , true ).Where(x => StringExtensions.SplitContains(x.PRODUCTION_SHIFT_UDF1, areaId, ","));

            //组织DTO返回到前端
            return Mapper.Map<List<production_shift>, List<ProductionShiftQueryDTO>>(shifts.ToList(), new List<ProductionShiftQueryDTO>());
        }

        /// <summary>
        /// 获取装车单表头；按订单号+商品编号
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <param name="orderId">订单号（可以为空）</param>
        /// <param name="groupFields">分组字段名（装车单头表）</param>
        /// <param name="filter">装车单头表查询条件</param>
        /// <param name="wavePickTaskDetailFilter">拣选单表查询条件</param>
        /// <returns></returns>
        public List<ShippingStockupDetailQueryDTO> GetShippingnStockupByWaveTaskGroupSku(
            string taskId,
            string orderId,
            List<string> groupFields,
            QueryModel? filter = null,
            QueryModel? wavePickTaskDetailFilter = null)
        {
            // Starts from every picking detail of the task; the optional detail filter and order
            // ID narrow it further.
            var details = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId, true);
            if (wavePickTaskDetailFilter != null)
            {
                details = details.Where(wavePickTaskDetailFilter);
            }

            if (!string.IsNullOrEmpty(orderId))
            {
                details = details.Where(n => n.SHIPPING_ORDER_ID == orderId);
            }

            // Grouping by shipping order lets each order be paired with only its own stockup line
            // IDs.
            var eqDetails = from item in details.ToList()
                group item by item.SHIPPING_ORDER_ID
                into g
                select g;
            var query = new QueryModel();

            // Both conditions of an order share the OrGroup label "Order,{orderId}", so the order
            // ID and its line IDs stay bound together; for orders A and B this gives groups
            // "Order,A" and "Order,B".
            foreach (var eqDetail in eqDetails)
            {
                //包装商品的装车单头只有一行
                var ids = eqDetail.Where(n => n.STOCKUP_LINE_ID.HasValue).Select(n => n.STOCKUP_LINE_ID.Value)
                    .Distinct().ToArray();
                // Details with no STOCKUP_LINE_ID cannot point to a loading-list line, so an order
                // with none of them adds no conditions.
                if (ids.Length == 0) continue;
                query.Items.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID", Value = eqDetail.Key, OrGroup = $"Order,{eqDetail.Key}"
                });
                query.Items.Add(new ConditionItem()
                {
                    Field = "LINE_ID", Method = QueryMethod.StdIn, Value = ids, OrGroup = $"Order,{eqDetail.Key}"
                });
            }

            // With no conditions the query would not be narrowed to this task's lines, so an empty
            // list is returned instead.
            if (StringHelper.IsEmpty(query.Items))
            {
                return new List<ShippingStockupDetailQueryDTO>();
            }

            var all = repo.GetQueryableByQuery<shipping_stockup_detail>().Where(query);

            if (filter != null)
            {
                all = all.Where(filter);
            }

            // Rows are grouped by a key built from the requested groupFields; each group is mapped
            // from its first row, which supplies the non-summed fields.
            return all.ToList()
                .GroupBy(n => new {key = CommonMethod.GenerateUniqueKey(n, groupFields.ToArray())}, n => n)
                .Select(n =>
                {
                    ShippingStockupDetailQueryDTO tmp =
                        Mapper.Map<shipping_stockup_detail, ShippingStockupDetailQueryDTO>(n.First());

                    // Null quantities count as 0: for two rows with STOCKUP_QTY 5 and null, the
                    // group total is 5.
                    tmp.STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY ?? 0);
                    tmp.PICKED_QTY = n.Sum(m => m.PICKED_QTY ?? 0);
                    return tmp;
                }).OrderBy(o => o.LOC)
                .ToList();
        }
    }
}
