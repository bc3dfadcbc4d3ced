/*
 * Builds read-only views of one wave pick task's detail rows for picking and distributing goods.
 * GetWaveTaskPickAndDistributionInfos totals the non-cancelled rows by location, customer and SKU.
 * SearchPickAndDistributionPickInfos takes the rows still in New status, grouped by shipping
 * order, location and SKU, and orders them by logical location from the location cache. It then
 * uses the skip setting to choose one row and adds task totals from GetTaskSkuSummaryInfo.
 * OrderCancelTask hands cancellation to a handler that the factory picks from the task's bill
 * type.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using MySqlConnector;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.MySql;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Pagination;
using SCM.WMS7.DTO.TransDto.SearchOption;
using SCM.WMS7.DTO.TransDto.WMS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.TaskPerformance.WavePickTask;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class WavePickTaskAppService : AppServiceBase
    {
        /// <summary>
        /// Assigned only through SetAdditionalProcess.
        /// </summary>
        private SCM.WMS7.Service.Common.Processor.ICommandProcessor additionalProcess;

        public WavePickTaskAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public void SetAdditionalProcess(SCM.WMS7.Service.Common.Processor.ICommandProcessor additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// 作业任务取消
        /// </summary>
        /// <param name="service"></param>
        void OrderCancelTask(IWavePickTaskService service)
        {
            // The factory chooses the cancel handler by the task's BILL_TYPE and gets both the
            // Unity context and the task's detail rows.
            var orderCancelTask = CancelWavePickTaskFactory.CreateInstance(Unity, service.Task.BILL_TYPE, service.Details);
            orderCancelTask.CancelTask();
        }

        public List<object> GetWaveTaskPickAndDistributionInfos(string taskId)
        {
            const decimal cancelled = (decimal)CommonStatus.Cancelled;

            // The database query groups non-cancelled rows by location, customer, SKU and status,
            // so each status keeps its own quantity until the in-memory pass merges them.
            var repo = Unity.Resolve<CrudRepositoryBase>();

            //分配单
            var allPickTask = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != cancelled, false)
                .GroupBy(n => new { n.PICK_LOC, n.CUSTOMER_ID, n.SKU_ID, n.PICK_STATUS })
                .Select(n => new
                {
                    n.Key.PICK_LOC,
                    n.Key.CUSTOMER_ID,
                    n.Key.PICK_STATUS,
                    n.Key.SKU_ID,
                    SKU_NAME = n.Min(m => m.SKU_NAME),
                    CUSTOMER_NAME = n.Min(m => m.CUSTOMER_NAME),
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                })
                .ToList();

            // Merges the status groups per location, customer and SKU. For example, New 3 and
            // Picked 5 give PICKED_QTY 8 and PICKED_QTY_COMPLETED 5.
            return allPickTask.
                GroupBy(n => new { n.PICK_LOC, n.CUSTOMER_ID, n.SKU_ID })
                .Select(n => new
                {
                    n.Key.PICK_LOC,
                    n.Key.CUSTOMER_ID,
                    n.Key.SKU_ID,
                    SKU_NAME = n.First().SKU_NAME,
                    CUSTOMER_NAME = n.First().CUSTOMER_NAME,
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                    PICKED_QTY_COMPLETED = n.Where(m => m.PICK_STATUS == (decimal)OrderStatus.Picked).Sum(m => m.PICKED_QTY),
                }).ToList<object>();
        }

        public object SearchPickAndDistributionPickInfos(string taskId, GoSkipSetting skipSetting)
        {
            // Only New rows are candidates, so rows that are already picked drop out of the
            // navigation list.
            const decimal orderStatusNew = (decimal)OrderStatus.New;

            // One row per shipping order, location and SKU, with the quantity summed across the
            // detail rows.
            var repo = Unity.Resolve<CrudRepositoryBase>();

            //分配单
            var allPickTask = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS == orderStatusNew, true)
                .GroupBy(n => new { n.SHIPPING_ORDER_ID, n.PICK_LOC, n.SKU_ID })
                .Select(n => new PickInfo
                {
                    SHIPPING_ORDER_ID = n.Key.SHIPPING_ORDER_ID,
                    PICK_LOC = n.Key.PICK_LOC,
                    SKU_ID = n.Key.SKU_ID,
                    SKU_NAME = n.Min(m => m.SKU_NAME),
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                }).ToList();

            // A task with no New rows left returns null before any cache lookup or sorting.
            if (StringHelper.IsEmpty(allPickTask))
                return null;

            allPickTask.FillCompletedItem((GoSkipSetting<string>)skipSetting, () => new PickInfo());

            //设置排序
            var cacheLocationData = Unity.Resolve<CacheLocationData>();
            // Each location is registered once in the cache before its records are read back.
            var pickLocs = allPickTask.Select(x => x.PICK_LOC).Distinct().ToList();
            cacheLocationData.RegisterIds(pickLocs);
            var pickloc2index = cacheLocationData.GetLocations(pickLocs).ToDictionary(n => n.LOC, n =>
            {
                var index = 0;
                // A numeric PK_LOGICAL_LOC becomes the sort key, so "12" gives 12. An empty or
                // non-numeric value gives int.MaxValue, which sends that location to the end.
                if (!string.IsNullOrEmpty(n.PK_LOGICAL_LOC) && int.TryParse(n.PK_LOGICAL_LOC, out index))
                {
                    return index;
                }
                else
                {
                    return int.MaxValue;
                }
            });

            // Rows are ordered first by the logical index of PICK_LOC. Ties are broken by location
            // code, then SKU, then shipping order, which gives the skip index a stable order.
            allPickTask = allPickTask.Sort("PICK_LOC", pickloc2index)
                .ThenBy(n => n.PICK_LOC)
                .ThenBy(n => n.SKU_ID)
                .ThenBy(n => n.SHIPPING_ORDER_ID)
                .ToList();

            // The skip processor returns a position in the sorted list. Any value outside
            // 0..Count-1 falls through to the null at the end.
            var dirSkipIndex = new GoSkipProcessor<PickInfo>().CalcSkipIndex(allPickTask, skipSetting);
            if (dirSkipIndex >= 0 && dirSkipIndex < allPickTask.Count)
            {
                var res = allPickTask[dirSkipIndex];
                return new
                {
                    taskInfo = res,
                    taskSkuSummaryInfo = GetTaskSkuSummaryInfo(repo, taskId, res.SHIPPING_ORDER_ID, res.SKU_ID),
                };
            }

            return null;
        }



        /// <summary>
        /// Computes totals at two scopes: this SKU across the task's orders, and all SKUs across
        /// the whole task. Both scopes ignore cancelled rows.
        /// </summary>
        private object GetTaskSkuSummaryInfo(CrudRepositoryBase repo, string taskId, string shippingOrderId, string skuId)
        {
            const decimal cancelled = (decimal)CommonStatus.Cancelled;
            const decimal orderStatusNew = (decimal)OrderStatus.New;
            const decimal orderStatusPicked = (decimal)OrderStatus.Picked;

            // For this SKU, each order gets a list with one quantity entry per pick status.
            var allPickTask = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != cancelled && n.SKU_ID == skuId, true)
                .GroupBy(n => new { n.SHIPPING_ORDER_ID, n.PICK_STATUS })
                .Select(n => new
                {
                    n.Key.SHIPPING_ORDER_ID,
                    n.Key.PICK_STATUS,
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                })
                .ToList()
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new { SHIPPING_ORDER_ID = n.Key, PICK = n.ToList() })
                .ToList();

            // The same status grouping without the SKU filter gives the whole task's totals.
            var allTaskPick = repo.GetQueryableByQuery<wave_pick_task_detail>(n => n.TASK_ID == taskId && n.PICK_STATUS != cancelled, true)
                .GroupBy(n => new { n.SHIPPING_ORDER_ID, n.PICK_STATUS })
                .Select(n => new
                {
                    n.Key.SHIPPING_ORDER_ID,
                    n.Key.PICK_STATUS,
                    PICKED_QTY = n.Sum(m => m.PICKED_QTY),
                })
                .ToList();

            var allTaskPickOfOrder = allTaskPick
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new { SHIPPING_ORDER_ID = n.Key, PICK = n.ToList() })
                .ToList();

            // An order counts as completed for this SKU only when none of its status groups is
            // New. For example, Picked 4 with New 2 is still open.
            var allPickTaskOfOrder = allPickTask
                .Where(n => !n.PICK.Any(m => m.PICK_STATUS == orderStatusNew))
                .ToList();

            // The caller takes the order from a New row of this same SKU, so the order is in this
            // list.
            var currentOrderPick = allPickTask.First(n => n.SHIPPING_ORDER_ID == shippingOrderId);

            return new
            {
                ALL_ORDER_TOTAL = allPickTask.Count,
                COMPLETED_ORDER_TOTAL = allPickTaskOfOrder.Count,
                ALL_PICKED_QTY = allPickTask.Sum(n => n.PICK.Sum(m => m.PICKED_QTY)),
                COMPLETED_PICKED_QTY = allPickTaskOfOrder.Sum(n => n.PICK.Sum(m => m.PICKED_QTY)),
                CURRENT_ORDER_PICKED_QTY = currentOrderPick.PICK.Sum(m => m.PICKED_QTY),
                CURRENT_ORDER_PICKED_COMPLETED_QTY = currentOrderPick.PICK.FirstOrDefault(n => n.PICK_STATUS == orderStatusPicked)?.PICKED_QTY ?? 0,
                TASK_ORDER_TOTAL = allTaskPickOfOrder.Count,
                TASK_COMPLETED_ORDER_TOTAL = allTaskPickOfOrder.Where(n => !n.PICK.Any(m => m.PICK_STATUS == orderStatusNew)).Select(n => n.SHIPPING_ORDER_ID).Count(),
                TASK_PICKED_QTY = allTaskPick.Sum(m => m.PICKED_QTY),
                TASK_PICKED_COMPLETED_QTY = allTaskPick.Where(n => n.PICK_STATUS == orderStatusPicked).Sum(m => m.PICKED_QTY),
            };


        }

        #region 获取工作量

        private void RunWorkloadTask()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), n =>
            {
            });
        }
        #endregion

        /// <summary>
        /// One navigation row: a shipping order, location and SKU, with the summed quantity.
        /// IsCompleted comes from the IsDataCompleted contract used by FillCompletedItem.
        /// </summary>
        class PickInfo : IsDataCompleted
        {
            public string SHIPPING_ORDER_ID { get; set; }
            public string PICK_LOC { get; set; }
            public string SKU_ID { get; set; }
            public string SKU_NAME { get; set; }
            public decimal? PICKED_QTY { get; set; }
            public bool IsCompleted { get; set; }
        }
    }
}
