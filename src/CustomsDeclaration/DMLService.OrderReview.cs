/*
 * Reviews picked goods for a set of shipping orders. Each order is locked under a warehouse-scoped
 * "OrderReview" lock, and its pick details are loaded through the shipping-order cache, optionally
 * limited to one zone, and sorted. Each order's group of details is then handed to
 * OrderReviewProcess, which was initialised with the reviewed SKU infos. The lock manager is
 * disposed only after the final Commit, so every change is written while the locks are still held.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using Quantum.Applications;
using Quantum.Applications.QuantumLock;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.NetCore;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CustomsDeclaration.DML;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    ///  直邮发货单复核业务
    /// </summary>
    public class DMLService : AppServiceBase
    {
        /// <summary>
        /// Used here only for the zone location lookup.
        /// </summary>
        private CrudRepositoryBase repo;

        public DMLService(Quantum.Framework.IWmsWorkContext unity,
           UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap
          , CrudRepositoryBase repo)
           : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 订单复核
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="orderReviewSkuInfos"></param>
        /// <param name="zoneId"></param>
        public void OrderReview(List<string> shippingOrderIds, List<OrderReviewSkuInfo> orderReviewSkuInfos, string zoneId = null)
        {
            using (var qLockManager = QuantumLockManagerProxy.GetQuantumLockManager("OrderReview"))
            {
                // Set before any Init or Lock, so that each order lock is scoped to this
                // warehouse.
                qLockManager.SetWhId((Unity.CommonInterface as dynamic).WhGid);
                // Locks every order id in turn; all of them stay held until the using block ends.
                foreach (var soId in shippingOrderIds)
                {
                    qLockManager.Init(soId);
                    qLockManager.Lock();
                }

                int[] invailedStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
                CacheShippingOrderRelatedData cacheShippingOrderRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
                OrderReviewProcess orderReviewProcess = Unity.Resolve<OrderReviewProcess>();
                List<shipping_pick_detail> shippingPickDetails = new List<shipping_pick_detail>();

                UnitOfWorkWrap.ProhibitCommit();

                // Pick details for SKUs outside this set are never loaded.
                var skuIds = orderReviewSkuInfos.Select(s => s.SkuId).Distinct().ToList();

                // Only shippingPickDetails is requested, and every other result list is null. The
                // filter keeps rows whose PICK_UDF10 is not "Y", whose SKU was reviewed, and whose
                // order is neither cancelled nor closed.
                cacheShippingOrderRelatedData.Fill(shippingOrderIds, null, null, null, null, null, null, null, null, null, shippingPickDetails, null, null, n => n.PICK_UDF10 != "Y" && skuIds.Contains(n.SKU_ID) && !invailedStatus.Contains(n.ORDER_STATUS_SC));

                if (!string.IsNullOrEmpty(zoneId))
                {
                    //将不在库区的商品拣货明细过滤掉。
                    var pickLocs = shippingPickDetails.Select(w => w.LOC).Distinct().ToList();

                    // One query finds which of the picked locations lie in zoneId. If none match,
                    // the list becomes empty and no order is processed.
                    var locs = repo.GetQueryableByQuery<location>(w => pickLocs.Contains(w.LOC) && w.ZONE_ID == zoneId).Select(s => s.LOC).ToList();

                    shippingPickDetails = shippingPickDetails.Where(w => locs.Contains(w.LOC)).ToList();
                }

                // GroupBy keeps source order, so within each order the rows arrive by LOT first,
                // then by earliest PICKED_DATE.
                shippingPickDetails = shippingPickDetails.OrderBy(n => n.LOT).ThenBy(n => n.PICKED_DATE).ToList();

                // Must run before Exceute so the process has the reviewed SKU infos.
                orderReviewProcess.Init(orderReviewSkuInfos);

                foreach (var soGrp in shippingPickDetails.GroupBy(g => g.SHIPPING_ORDER_ID))
                {
                    cacheShippingOrderRelatedData.Register(soGrp.Key);

                    // Receives this order's rows plus the full filtered list for all orders.
                    orderReviewProcess.Exceute(soGrp.ToList(), shippingPickDetails);
                }

                this.Commit();
            }
        }

    }
}
