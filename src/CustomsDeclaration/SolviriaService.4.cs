/*
 * Builds stock-up detail rows for one wave pick task by joining the task's detail lines with their
 * preallocation records, then checks those rows against inventory that still has stock. Task
 * details are narrowed by task id, an optional dynamic filter and an optional order id, and their
 * preallocation ids become per-order query conditions. Each preallocation row is merged with its
 * task detail, and the task detail's picked quantity becomes the stock-up quantity. For each
 * inventory record with positive available quantity, the method deducts quantities preallocated to
 * other orders and picked or shipped quantities from the pick list. When stock remains, it runs
 * NowInventoryForOrderProcess and flags the matched rows. Rows with a production date are
 * returned, sorted by LOC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.RoleManage.Entity;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.LinqExt;
using SCM.WMS7.Service.Common.Serialize;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.ExtendMethod;
using SCM.WMS7.DTO;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 定制
    /// </summary>
    public partial class SolviriaService : AppServiceBase
    {
        /// <summary>
        /// 根据波次任务 按Sku分组查询 
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public List<ShippingStockupDetailQueryDTO> GetShippingPickByWaveTaskGroupSku(string taskId, string orderId, List<string> groupFields, QueryModel filter = null, QueryModel wavePickTaskDetailFilter = null)
        {
            //获取波次关联信息
            var taskDetails = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId, true);
            
            // The optional dynamic filter adds to the task id condition; the query is only
            // materialized at ToList below.
            if (wavePickTaskDetailFilter != null)
            {
                taskDetails = taskDetails.Where(wavePickTaskDetailFilter);
            }

            // A null or empty orderId keeps the details of every order in the task.
            if (!string.IsNullOrEmpty(orderId))
            {
                taskDetails = taskDetails.Where(n => n.SHIPPING_ORDER_ID == orderId);
            }

            var taskDetailList = taskDetails.ToList();
            // Grouping by order lets each order's preallocation ids go into their own condition
            // group.
            var taskDetailByOrderId = taskDetailList.GroupBy(n => n.SHIPPING_ORDER_ID);
         

            var orderIds = taskDetailByOrderId.Select(n => n.Key).ToList();

            QueryModel queryModel = new QueryModel() { };
            // For each order, both conditions share the OrGroup value "Order,<orderId>", so every
            // order gets one group of its own.
            foreach (var order in taskDetailByOrderId)
            {
                var preids = order
             .Where(n => !string.IsNullOrWhiteSpace(n.PREALLOCATE_ID))
             .Select(n => n.PREALLOCATE_ID)
             .Distinct().ToArray();

                // Orders whose task lines have no non-blank PREALLOCATE_ID add no conditions.
                if (preids.Length > 0)
                {
                    //根据波次订单找到对预分配数据
                    queryModel.Items.Add(new ConditionItem

                    {
                        Field = "SHIPPING_ORDER_ID",
                        Value = order.Key,
                        OrGroup = "Order," + order.Key
                    });

                    queryModel.Items.Add(new ConditionItem()
                    {
                        Field = "PREALLOCATE_ID",
                        Method = QueryMethod.IN,
                        Value = preids,
                        OrGroup = "Order," + order.Key
                    });
                }
            }

            // This is also reached when the task has no details, so the later First() calls on
            // taskDetailList always find an element.
            if (queryModel.Items == null || !queryModel.Items.Any())
            {
                throw new BusinessException("未查询到拣货任务对应的预分配条件");
            }

            // The caller's filter is applied after the order and preallocation conditions.
            IQueryable<shipping_preallocate_detail> condition = repo.GetQueryableByQuery<shipping_preallocate_detail>().Where(queryModel);

            if (filter != null)
            {
                condition = condition.Where(filter);
            }

            var orderUdfDatas = repo.GetByQueryAsync<shipping_udf>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true).Result;
            // Only pick-list rows with ORDER_STATUS_SC of 30 or above feed the picked and shipped
            // sums used for locking.
            var pickOrderUdfDatas = repo.GetByQueryAsync<v_shipping_pick_list>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && q.ORDER_STATUS_SC >= 30, true).Result;
            var dataSource = new List<ShippingStockupDetailQueryDTO>();
            var preDatas = condition.ToList();

            // Each DTO is filled first from the preallocation row and then from the matching task
            // detail, so the task detail's values are applied last.
            foreach (var item in preDatas)
            {
                var temp = new ShippingStockupDetailQueryDTO();
                temp.Extend(item);
                // First throws InvalidOperationException when no task detail carries this
                // PREALLOCATE_ID.
                var detail = taskDetailList.First(f => f.PREALLOCATE_ID == item.PREALLOCATE_ID);
                temp.Extend(detail);

                temp.LOT_ATTR03 = item.SPDL_UDF3;
                // The preallocation stores the lot attribute in SPDL_UDF3 and the production date
                // as text in SPDL_UDF2.
                temp.PRODUCE_DATE = Convert.ToDateTime(item.SPDL_UDF2);
                // .Value throws when PICKED_QTY is null.
                temp.STOCKUP_QTY = detail.PICKED_QTY.Value;

                // The preallocation id is carried on the row in SOD_UDF27.
                temp.SOD_UDF27 = item.PREALLOCATE_ID;

                dataSource.Add(temp);
            }

            var skuIds = dataSource.Select(s => s.SKU_ID).Distinct().ToList();

            var cacheOwnerInfo = this.Unity.Resolve<CacheOwnerInfo>();
            var settingProvider = this.Unity.Resolve<SettingProvider>();
            var areaInvDataProcessor = this.Unity.Resolve<AreaInvDataProcessor>();
            // The owner comes from the first task detail, and the SKU and rule caches are loaded
            // before the allocation process reads them.
            cacheOwnerInfo.AddSkus(taskDetailList.First().OWNER_ID, skuIds.ToArray());
            cacheOwnerInfo.AddSkuRules(taskDetailList.First().OWNER_ID, skuIds.ToArray());

            //创建占用查询
            var prePredicateGroups = repo.GetByQueryAsync<shipping_preallocate_detail>(n => !orderIds.Contains(n.SHIPPING_ORDER_ID) && skuIds.Contains(n.SKU_ID) && n.PREALLOCATED_STATUS_SC != CommonStatus.Closed, true).Result;
           
            //2)获取用户已拣货、已装箱、已发货的占用锁定的部分。
            var pickGroups = pickOrderUdfDatas.GroupBy(n=>new { n.OWNER_ID ,n.SHIPPING_ORDER_ID ,n.SHIPPING_ORDER_LINE_NUM ,n.SKU_ID ,n.WAREHOUSE_ID})
                .Select(s => new
                {
                Key = new { s.Key.OWNER_ID, s.Key.SHIPPING_ORDER_ID, s.Key.SHIPPING_ORDER_LINE_NUM, s.Key.SKU_ID, s.Key.WAREHOUSE_ID },
                Sum = s.Sum(a=>a.PICKED_QTY + a.SHIPPED_QTY)
                }).ToList();
            
            // Only inventory records for these SKUs with positive AVAILABLE_QTY are considered.
            var nowInvDatas = repo.GetByQueryAsync<vinventory>(n => skuIds.Contains(n.SKU_ID) && n.AVAILABLE_QTY > 0, true).Result;

            //按Sku分组
            var preGroupSkuDataDic = prePredicateGroups
                .GroupBy(g => g.SKU_ID)
                .ToDictionary(k => k.Key, v => v.Where(w => w.SPDL_UDF5 == "Y" || !string.IsNullOrWhiteSpace(w.SPDL_UDF3))
                    .GroupBy(g => new { LOT_ATTR03 = g.SPDL_UDF3, PRODUCE_DATE = g.SPDL_UDF2 })
                    .Select(s => new PreallocatedOccupationDTO
                    {
                        LOT_ATTR03 = s.Key.LOT_ATTR03,
                        PRODUCE_DATE = Convert.ToDateTime(s.Key.PRODUCE_DATE),
                        QTY = s.Sum(b => b.PREALLOCATED_QTY).GetValueOrDefault()
                    }).ToList());

            
                // The inventory objects are changed in memory here; nothing in this method writes
                // them back.
                foreach (var item in nowInvDatas)
                {
                    // A row matches when it has the same SKU, has no INVENTORY_ID yet, has an
                    // empty lot or the same lot, and has a production date on the same calendar
                    // day.
                    var predGroup = dataSource.Where(w => w.PRODUCE_DATE != null && string.IsNullOrWhiteSpace(w.INVENTORY_ID) && item.SKU_ID == w.SKU_ID && (string.IsNullOrEmpty(w.LOT_ATTR03) || item.LOT_ATTR03 == w.LOT_ATTR03) && item.PRODUCE_DATE.GetValueOrDefault().Date == Convert.ToDateTime(w.PRODUCE_DATE).Date &&
                                item.AVAILABLE_QTY > 0).ToList();
                    if (predGroup.Count == 0)
                    {
                        continue;
                    }

                    // The lock sums preallocations of other orders for these SKUs that are not
                    // closed, matched on lot and production day; a null sum becomes 0.
                    var invQtylock=  prePredicateGroups
                             .Where(i => item.LOT_ATTR03 == i.SPDL_UDF3 && item.PRODUCE_DATE.GetValueOrDefault().Date == Convert.ToDateTime(i.SPDL_UDF2).Date)
                            .Sum(i => i.PREALLOCATED_QTY) ?? 0;

                    var lockedQty = +invQtylock;
                   
                    // Picked and shipped quantities are added to the lock only when pick-list data
                    // exists.
                    if (pickGroups.Count > 0)
                    {
                        var sod_udf19 = item.LOT_ATTR03;
                        var produceDate = item.PRODUCE_DATE.GetValueOrDefault().Date.ToString("yyyy-MM-dd");

                        // This step is skipped only when the lot is blank and the production date
                        // formats as 1899-12-30.
                        if (!string.IsNullOrWhiteSpace(sod_udf19) || produceDate != "1899-12-30")
                        {
                            // The inventory lot text is compared with both the line number text
                            // and the order id of each pick group.
                            var prm = pickGroups.Where(g => item.SKU_ID == g.Key.SKU_ID
                            && item.WAREHOUSE_ID == g.Key.WAREHOUSE_ID
                            && $"{sod_udf19}" == g.Key.SHIPPING_ORDER_LINE_NUM.ToString()
                             && sod_udf19 == g.Key.SHIPPING_ORDER_ID
                            ).ToList();

                            if (prm.Count > 0)
                            {
                                var invQtylock1 = prm.Sum(s => s.Sum);
                                lockedQty += invQtylock1;
                            }
                        }
                    }


                    // For example, an available quantity of 10 with a lock of 4 leaves 6.
                    item.AVAILABLE_QTY -= lockedQty;

                    // The record must keep stock and its QTY must cover the first matched row's
                    // STOCKUP_QTY; for example, QTY 5 against a stock-up quantity of 6 skips it.
                    if (item.AVAILABLE_QTY > 0 && item.QTY >= predGroup.First().STOCKUP_QTY)
                    {
                        // The process receives only this inventory record, together with its
                        // matched rows.
                        NowInventoryForOrderProcess nowInvProcess = new NowInventoryForOrderProcess(new[] { item }.ToList(), predGroup, settingProvider, cacheOwnerInfo, areaInvDataProcessor);
                        
                        // For every matched row, the process method is called and the row is
                        // flagged with SOD_UDF11 = "1".
                        predGroup.ForEach(f =>
                        {
                            //库存过滤，存在库存明细，找出
                            nowInvProcess.Wave_SetDtoInfoByInventory();

                            f.SOD_UDF11 = "1";
                        });
                    }

                }
           

            // Rows without a production date are dropped, and the rest are sorted by location.
            return dataSource.Where(w => w.PRODUCE_DATE.HasValue).OrderBy(o => o.LOC).ToList();
        }
    }
}
