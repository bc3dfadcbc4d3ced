/*
 * Caches SKU data per owner, builds lookups of open stockup lines, and sends device tasks for
 * outbound shipping orders. Both helper families group shipping order details by OWNER_ID and work
 * on each owner's distinct SKU ids. LaunchShippingDeviceTask locks each order id and keeps only
 * orders whose SO_UDF21 marker differs from the step. It then loads the orders and the detail list
 * for that step, passes them to a strategy built for the outbound module, and writes the marker
 * before committing. The two GetStockupeds overloads differ only in where the repository is
 * resolved from.
 */
using Quantum.Framework;
using Quantum.Framework.Core.Utility.Deep.ExtBoolean;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService.ShippingPickDetailAppService;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy;
using SCM.WMS7.Service.Common.EFEx;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using WebApi.IService;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ShippingOrderAppService : IAppService
    {
        /// <summary>
        /// 缓存货主下的sku信息
        /// </summary>
        /// <param name="details">发货出库明细信息</param>
        private void CacheSkuInfo(List<shipping_order_detail> details)
        {
            var cacheServer = unity.Resolve<CacheOwnerInfo>();

            // Grouping by owner gives one cache call per owner, for example details
            // (A,s1),(A,s1),(B,s2) produce calls A:[s1] and B:[s2].
            var field = details.GroupBy(n => n.OWNER_ID);
            foreach (var group in field)
            {
                var skuIds = group.Select(n => n.SKU_ID).Distinct().ToArray();

                cacheServer.CacheOutboundSkuInfoWithReps(group.Key, skuIds);
            }
        }

        /// <summary>
        /// 获取货主下sku的良品且实际出库备货单明细信息（得到货主、skuId的备货单）
        /// </summary>
        /// <param name="details">发货出库明细信息</param>
        /// <returns></returns>
        private Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>> GetStockupeds(List<shipping_order_detail> details)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var reDic = new Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>>();
            var field = details.GroupBy(n => n.OWNER_ID);
            foreach (var group in field)
            {
                var ownerId = group.Key;
                // Distinct ids keep the Contains list in the query free of repeats.
                var skuIds = group.Select(n => n.SKU_ID).Distinct().ToArray();

                // GroupBy yields unique owner keys, so Add cannot hit a duplicate. Rows are kept
                // only in status 10 or 20 with stock left to pick: stockup 5 and picked 3 stays,
                // while stockup 5 and picked 5 is dropped. A SKU with no matching row is absent
                // from the inner dictionary rather than mapped to an empty list.
                reDic.Add(group.Key, repo.GetByQuery<shipping_stockup_detail>(q =>
                           q.OWNER_ID == ownerId
                        && skuIds.Contains(q.SKU_ID)
                        && new[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC)
                        && (q.STOCKUP_QTY - q.PICKED_QTY) > (decimal?)0
                       , true, true).ToList().GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }

            return reDic;
        }

        /// <summary>
        /// 根据货主获取sku的良品且实际出库备货单明细信息
        /// </summary>
        /// <param name="unity">工作单元</param>
        /// <param name="details">发货出库明细信息</param>
        /// <returns></returns>
        private Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>> GetStockupeds(IWmsWorkContext unity, List<shipping_order_detail> details)
        {
            // Resolves from the passed work context, not the class field, so the query runs in the
            // caller's unit of work.
            var repo = unity.Resolve<CrudRepositoryBase>();
            var reDic = new Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>>();
            var field = details.GroupBy(n => n.OWNER_ID);
            foreach (var group in field)
            {
                var ownerId = group.Key;
                var skuIds = group.Select(n => n.SKU_ID).Distinct().ToArray();

                reDic.Add(group.Key, repo.GetByQuery<shipping_stockup_detail>(q =>
                           q.OWNER_ID == ownerId
                        && skuIds.Contains(q.SKU_ID)
                        && new[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC)
                        && (q.STOCKUP_QTY - q.PICKED_QTY) > (decimal?)0
                       , true, true).ToList().GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }

            return reDic;
        }

        /// <summary>
        /// 单主体出库作业下发设备任务
        /// </summary>
        /// <param name="step">单据流程操作环节：新建：1、备料：2、拣货：3</param>
        /// <param name="shippingOrderIds">发货出库单id集合</param>
        /// <param name="deviceInteractiveTaskRequest">下发设备请求信息</param>
        public void LaunchShippingDeviceTask(int step, List<string> shippingOrderIds, DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest)
        {
            var lockKey = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("DeviceTask", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);

            try
            {
                // The warehouse id is set before any Init call so every per-order lock below is
                // taken in that warehouse.
                lockKey.SetWhId(CommonMethod.GetWhGid(unity));
                // Each order id is locked with the NoWait condition. The finally block disposes
                // the lock object on every exit, including the early return and any exception.
                foreach (var n in shippingOrderIds)
                {
                    lockKey.Init(n, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    lockKey.Lock();
                }

                var repo = unity.Resolve<CrudRepositoryBase>();
                // The step number as text is the marker stored in SO_UDF21. Orders already
                // carrying the same marker are left out, so repeating a step does not resend their
                // task.
                var udfFlag = step.ToString();
                var shippingUdfs = repo.GetByQuery<shipping_udf>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && (string.IsNullOrEmpty(n.SO_UDF21) || n.SO_UDF21 != udfFlag), true, false);
                if (shippingUdfs.Count == 0)
                {
                    return;
                }
                // Narrows the ids to orders still pending, for example three ids with one already
                // marked leave two.
                if (shippingUdfs.Count != shippingOrderIds.Count)
                {
                    shippingOrderIds = shippingUdfs.Select(n => n.SHIPPING_ORDER_ID).ToList();
                }

                var relatedData = unity.Resolve<ShippingOrderRelatedData>();
                List<shipping_order_detail> orderDetails = null;
                List<shipping_pick_detail> pickDetails = null;
                List<shipping_stockup_detail> stockupDetails = null;
                var shippingOrders = new List<shipping_order>();

                // Only the list for the current step is created and the other two stay null.
                // details refers to that same list, so whatever Fill adds to it is what SendTask
                // receives. Any step other than New or Stockup uses pick details.
                IList details = null;
                if (step == (int)OrderOptionStep.New)
                {
                    details = orderDetails = new List<shipping_order_detail>();
                }
                else if (step == (int)OrderOptionStep.Stockup)
                {
                    details = stockupDetails = new List<shipping_stockup_detail>();
                }
                else
                {
                    details = pickDetails = new List<shipping_pick_detail>();
                }

                relatedData.Fill(shippingOrderIds, shippingOrders, null, null, orderDetails, null, null, null, stockupDetails, null, pickDetails);

                // The location comes from the first row of whichever list was filled, and it is
                // null when that list is empty.
                var loc = orderDetails?.FirstOrDefault()?.LOC ?? stockupDetails?.FirstOrDefault()?.LOC ?? pickDetails?.FirstOrDefault()?.LOC;
                var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

                var deviceInteractive = unity.Resolve<DeviceInteractiveTaskBase>(Module.Out.ToString());

                // Task info is registered and equipment bound before the factory call, because the
                // strategy is built around this configured deviceInteractive.
                deviceInteractive.RegisterTaskInfo(deviceInteractiveTaskRequest.Operation, deviceInteractiveTaskRequest.Options);
                deviceInteractive.BindingEquipment(loc);
                var taskStrategy = DeviceInteractiveStrategyFactory.CreateInstance(Module.Out, deviceInteractiveTaskRequest.Operation, deviceInteractive,deviceInteractiveTaskRequest.Strategy);
                if (taskStrategy == null)
                {
                    throw new BusinessException("不支持下发设备任务");
                }

                // Orders are keyed by SHIPPING_ORDER_ID, and ToDictionary throws if an id appears
                // twice.
                taskStrategy.SendTask(shippingOrders.ToDictionary(n => n.SHIPPING_ORDER_ID, n => (object)n), details);

                // Markers are written only after SendTask returns, so a failed send leaves the
                // orders unmarked and eligible again.
                foreach (var n in shippingUdfs)
                {
                    n.SO_UDF21 = udfFlag;
                    repo.Update(n);
                }

                // The marker updates are saved in one commit at the end.
                unitOfWorkWrap.Commit();
            }
            finally
            {
                if (lockKey != null)
                {
                    lockKey.Dispose();
                }
            }
        }
    }
}
