/*
 * Releases collection locations (location_converge rows) held for a wave, where the hold is the
 * wave ID stored in LOC_UDF2 and releasing means setting it back to null. Each public release
 * method first checks a progress condition against the shipping orders of the wave and their
 * shipping_pick_detail or shipping_container rows, using the predicate methods lower down. Only
 * then does it clear the hold. Most release paths commit through UnitOfWorkWrap, but
 * ReleaseLocConvergeHoldByToLpnIdReviewed only changes the tracked entities and relies on a later
 * commit by its caller. A guarded pass-through for sowing container searches also lives here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using Quantum.Applications.Task;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Filter;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Applications.Result;
using static Quantum.FrameWorkCore.WebUI.C;
using Quantum.Framework;
using SCM.WMS7.DTO.Data.PackingAllocTask;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SequenceNumber;
using Quantum.FrameWorkCore.ExceptionEx;

// ReSharper disable UseObjectOrCollectionInitializer

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class QUARETORService : AppServiceBase
    {
        /// <summary>
        /// 释放集货位Hold
        /// </summary>
        public bool ContainerReleaseLocConvergeHold(string waveId)
        {
            // The release is refused as soon as any order of the wave has a pick detail with a
            // picked quantity above zero, so a wave that has started picking keeps its locations.
            if (IsExistBindingContainerOrder(waveId))
            {
                return false;
            }

            Unity.Resolve<ILocationConvergeService>();

            // Every location still holding this wave is released, whichever order of the wave it
            // was bound for.
            var locConverges = repo.GetByQuery<location_converge>(n => n.LOC_UDF2 == waveId);
            foreach (var locConvergeLit in locConverges)
            {
                locConvergeLit.LOC_UDF2 = null;
            }

            // A single commit saves all cleared holds together; when no location matched, the
            // commit runs with nothing changed and the method still returns true.
            UnitOfWorkWrap.Commit();
            return true;
        }

        /// <summary>
        /// 释放集货位Hold
        /// </summary>
        public bool ReleaseLocConvergeHoldByWaveId(string waveId)
        {
            // Unlike ContainerReleaseLocConvergeHold, this path releases only after the wave has
            // finished sowing its small-piece picks, as judged by IsWaveAllBindingContainer.
            if (!IsWaveAllBindingContainer(waveId))
            {
                return false;
            }

            Unity.Resolve<ILocationConvergeService>();

            var locConverges = repo.GetByQuery<location_converge>(n => n.LOC_UDF2 == waveId);
            foreach (var locConvergeLit in locConverges)
            {
                locConvergeLit.LOC_UDF2 = null;
            }

            UnitOfWorkWrap.Commit();
            return true;
        }

        /// <summary>
        /// 中位任务拣货集货位验货完成释放
        /// </summary>
        /// <param name="shippingContainerIds"></param>
        /// <param name="shippingOrderId"></param>
        public void ReleaseLocConvergeHoldByShippingContainerReviewed(List<string> shippingContainerIds, string shippingOrderId)
        {
            // A missing order gives a null waveId, and the null check at the location loop then
            // skips every location.
            var shippingOrder = repo.GetByID<shipping_order>(shippingOrderId);
            var waveId = shippingOrder?.WAVE_ID;

            // Only containers from the given list that have a collection location assigned are
            // used; the query stays deferred until the projection below is materialised.
            var shippingContainers = repo.GetQueryableByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID) && !string.IsNullOrEmpty(n.LOC_CONVERGE), false);
            // Groups container IDs by location, e.g. containers A and B on L1 and C on L2 give
            // {L1: [A, B], L2: [C]}, so each location is checked once.
            var locHolfCache = shippingContainers.Select(n => new
            {
                LOC_CONVERGE = n.LOC_CONVERGE,
                SHIPPING_CONTAINER_ID = n.SHIPPING_CONTAINER_ID
            }).ToList().GroupBy(a => a.LOC_CONVERGE).ToDictionary(
                    a => a.Key,
                    v => v.Select(s => s.SHIPPING_CONTAINER_ID).ToList()
                );
            foreach (var locCache in locHolfCache)
            {
                // IsReviewedAllBindingContainer returns true when some container outside this
                // batch, on the same location, is still in an unreviewed status, so that location
                // stays held.
                if (IsReviewedAllBindingContainer(locCache.Value, locCache.Key))
                {
                    continue;
                }

                Unity.Resolve<ILocationConvergeService>();
                var locConverge = repo.GetByID<location_converge>(locCache.Key);
                // The hold is cleared only when it belongs to this order's wave, so a location
                // already rebound to another wave is left untouched.
                if (locConverge == null || string.IsNullOrEmpty(waveId) || locConverge.LOC_UDF2 != waveId)
                {
                    continue;
                }

                locConverge.LOC_UDF2 = null;
                // The commit runs inside the loop, so each released location is saved on its own
                // and earlier releases persist if a later iteration fails.
                UnitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// 中位任务拣货集货位验货完成释放波次单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="toLpnId"></param>
        public void ReleaseLocConvergeHoldByToLpnIdReviewed(string shippingOrderId, string toLpnId)
        {
            // The drop IDs on the order's pick details are read as collection location keys, and
            // Distinct visits each location once.
            var locHolfCache = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && !string.IsNullOrEmpty(n.DROP_ID), false)
                .Select(n => n.DROP_ID).Distinct().ToList();
            foreach (var locCache in locHolfCache)
            {
                var locConverge = repo.GetByID<location_converge>(locCache);
                // A location with no hold needs no release, so it is skipped before the order
                // cache is loaded.
                if (locConverge == null || string.IsNullOrEmpty(locConverge.LOC_UDF2))
                {
                    continue;
                }

                // The order cache is resolved and registered again on each pass, and its order is
                // read up to four times in the condition below.
                var cacheShippingOrderRelated = unity.Resolve<CacheShippingOrderRelatedData>();
                cacheShippingOrderRelated.Register(shippingOrderId);
                // The hold is kept if the order or its wave is missing, if the location holds a
                // different wave, or if any pick detail of the wave dropped at this location is
                // unpicked or not fully reviewed.
                if (cacheShippingOrderRelated.GetOrder() == null
                    || string.IsNullOrEmpty(cacheShippingOrderRelated.GetOrder().WAVE_ID)
                    || locConverge.LOC_UDF2 != cacheShippingOrderRelated.GetOrder().WAVE_ID
                    || !IsLocConvergeReviewCompeleted(cacheShippingOrderRelated.GetOrder().WAVE_ID, locCache))
                {
                    continue;
                }

                // There is no commit in this method, so the cleared hold is saved only when the
                // surrounding unit of work commits.
                locConverge.LOC_UDF2 = null;
            }
        }

        /// <summary>
        /// 释放集货位Hold-定投任务使用
        /// </summary>
        /// <param name="locConverge">集货位</param>
        public void ReleaseLocConvergeHoldByWave(string locConverge)
        {
            var locConvergeTaskService = Unity.Resolve<ILocationConvergeService>();
            // Init must run before CheckExist and before LocConverge is read, because the service
            // loads the location from the code passed in.
            locConvergeTaskService.Init(locConverge);
            locConvergeTaskService.CheckExist();
            // Throws a BusinessException instead of returning false, so a location that is unbound
            // or whose wave is still sowing stops the call before anything changes.
            CheckCanReleaseLocConverge(locConvergeTaskService.LocConverge);
            locConvergeTaskService.LocConverge.LOC_UDF2 = null;

            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 集货位检查是否可以移除
        /// </summary>
        /// <param name="locConverge"></param>
        private void CheckCanReleaseLocConverge(location_converge locConverge)
        {
            // Messages are built through R, which localises both the template and the field label.
            if (string.IsNullOrEmpty(locConverge.LOC_UDF2))
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(R("{0}[{1}]未绑定波次单"), R("LOC_CONVERGE"), locConverge.LOC_CONVERGE));

            // LOC_UDF2 holds the wave ID, so the sowing check runs against the wave this location
            // is bound to.
            if (!IsWaveAllBindingContainer(locConverge.LOC_UDF2))
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(R("{0}[{1}]绑定波次单[{2}]还未播种完成"), R("LOC_CONVERGE"), locConverge.LOC_CONVERGE, locConverge.LOC_UDF2));
        }

        /// <summary>
        /// 检索播种建议使用的容器信息
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<ShippingContainerQueryDTO> SearchSowingSuggestShippingContainers(string shippingOrderId, string skuId, SearchParameters search)
        {
            // When the order has a pick detail for this SKU of the DJ collection type, no
            // container is suggested and an empty list comes back.
            var djType = LocConvergeType.DJ.GetDescription();
            if (repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.SKU_ID == skuId && n.PICK_UDF1 == djType, false).Any())
            {
                return new List<ShippingContainerQueryDTO>();
            }

            // shippingOrderId and skuId only guard the call; the search itself uses just the given
            // parameters.
            var shippingContainerService = unity.Resolve<IShippingContainerService>();
            var result = shippingContainerService.Search(search);
            return result;
        }

        /// <summary>
        /// 是否存在绑定的容器
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public bool IsExistBindingContainerOrder(string waveId)
        {
            var waveOrderIds = repo.GetQueryableByQuery<shipping_order>(n => n.WAVE_ID == waveId, false)
                .Select(n => n.SHIPPING_ORDER_ID).ToList();
            // A wave with no orders counts as having no bound containers.
            if (waveOrderIds.IsEmpty())
            {
                return false;
            }

            // A null picked quantity counts as zero, so only rows with a real picked amount block
            // the release.
            return repo.GetQueryableByQuery<shipping_pick_detail>(n => waveOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.PICKED_QTY.GetValueOrDefault() > 0, false)
                .Any();
        }

        /// <summary>
        /// 绑定集货位是否全部绑定订单
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        public bool IsWaveAllBindingContainer(string waveId)
        {
            // A wave with no orders gives an empty list, the pick detail query then matches
            // nothing, and the method returns true.
            var waveOrderIds = repo.GetQueryableByQuery<shipping_order>(n => n.WAVE_ID == waveId, false)
                .Select(n => n.SHIPPING_ORDER_ID).ToList();
            if (waveOrderIds == null)
            {
                return true;
            }

            var type = "小件";
            // A pick detail of the literal type still needs sowing when it is New, or when it is
            // Picked with more picked than sown, e.g. picked 5 and sown 3; any such row makes the
            // result false.
            return !repo.GetQueryableByQuery<shipping_pick_detail>(n => waveOrderIds.Contains(n.SHIPPING_ORDER_ID)
                && (n.ORDER_STATUS_SC == OrderStatus.New || (n.ORDER_STATUS_SC == OrderStatus.Picked && n.PICKED_QTY > n.SOWING_QTY))
                && n.PICK_UDF1 == type, false)
                .Any();
        }

        /// <summary>
        /// 拣货集货位验货完成
        /// </summary>
        /// <returns></returns>
        public bool IsReviewedAllBindingContainer(List<string> shippingContainerIds, string locConverge)
        {
            // A blank location has nothing bound to it, so the caller skips it.
            if (string.IsNullOrWhiteSpace(locConverge))
            {
                return true;
            }

            // These four statuses count as not yet reviewed; any other status counts as finished
            // for this check.
            var unreviewedStatus = new int?[] { ShippingContainerStatus.New, ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick, ShippingContainerStatus.PartReview };
            return repo.GetQueryableByQuery<shipping_container>(n => !shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID) && n.LOC_CONVERGE == locConverge
                && unreviewedStatus.Contains(n.STATUS), false)
                .Any();
        }

        /// <summary>
        /// 波次下是否所有容器集货位都验货完成
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="toLpnId"></param>
        /// <returns></returns>
        private bool IsToLpnIdAllReviewedInWave(string waveId, string toLpnId)
        {
            // With no wave there is nothing to wait for, so this returns true, the opposite of
            // IsLocConvergeReviewCompeleted.
            if (string.IsNullOrEmpty(waveId))
            {
                return true;
            }

            var orderIds = repo.GetQueryableByQuery<wave_detail>(n => n.WAVE_ID == waveId, false)
                .Select(n => n.SHIPPING_ORDER_ID).ToList();

            // Wave membership is read from wave_detail here, not from shipping_order.WAVE_ID as in
            // the public predicates.
            if (orderIds.Count == 0)
            {
                return false;
            }

            // A row blocks when it is unpicked or when picked exceeds reviewed, e.g. picked 4 and
            // reviewed 4 passes, while picked 4 and reviewed 2 fails.
            return !repo.GetQueryableByQuery<shipping_pick_detail>(n =>
                orderIds.Contains(n.SHIPPING_ORDER_ID) && n.TO_LPN_ID == toLpnId && (n.PICKED_QTY == 0 || n.PICKED_QTY > n.REVIEWED_QTY), false)
                .Any();
        }

        /// <summary>
        /// wave下指定集货位的拣货容器是否验货完成
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="locConverge">集货位</param>
        /// <returns></returns>
        private bool IsLocConvergeReviewCompeleted(string waveId, string locConverge)
        {
            // Without a wave, completion cannot be shown, so the hold in
            // ReleaseLocConvergeHoldByToLpnIdReviewed is kept.
            if (string.IsNullOrEmpty(waveId))
            {
                return false;
            }

            var orderIds = repo.GetQueryableByQuery<wave_detail>(n => n.WAVE_ID == waveId, false)
                .Select(n => n.SHIPPING_ORDER_ID).ToList();

            if (orderIds.Count == 0)
            {
                return false;
            }

            // Same test as IsToLpnIdAllReviewedInWave, but it matches pick details by drop
            // location instead of by target LPN.
            return !repo.GetQueryableByQuery<shipping_pick_detail>(n =>
                orderIds.Contains(n.SHIPPING_ORDER_ID) && n.DROP_ID == locConverge && (n.PICKED_QTY == 0 || n.PICKED_QTY > n.REVIEWED_QTY), false)
                .Any();
        }
    }
}
