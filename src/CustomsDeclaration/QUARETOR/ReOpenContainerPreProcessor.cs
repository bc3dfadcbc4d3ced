/*
 * Reopens the containers of a shipping order, then frees converge locations that its wave holds.
 * Init must run before Exceute, because Exceute and the release step read the order id and
 * container ids that Init stores. Exceute finds the distinct LPN numbers of the containers. For
 * each LPN it re-initialises the shared containerService and reopens the LPN when an order is
 * bound to it. It then walks the converge locations of those containers and clears the hold on
 * each one that qualifies.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebApp.ExportService;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.BusinessModel;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    /// <summary>
    /// 预处理器-取消出库单
    /// </summary>
    public partial class ReOpenContainerPreProcessor : ICommandProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Both fields are set by Init and read by Exceute and
        /// ReleaseLocConvergeHoldByShippingContainerReviewed.
        /// </summary>
        private string shippingOrderId;
        private List<string> containerIds;
        private CustomizedContainerService containerService;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        public ReOpenContainerPreProcessor(IWmsWorkContext unity, CustomizedContainerService containerService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.repo = repo;
            this.unity = unity;
            this.containerService = containerService;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public void Init(string shippingOrderId, List<string> containerIds)
        {
            this.containerIds = containerIds;
            this.shippingOrderId = shippingOrderId;
        }

        public void Exceute()
        {
            // Containers without an LPN are ignored, and two containers that share an LPN cause
            // that LPN to be reopened only once.
            List<string> lpnNos = repo.GetQueryableByQuery<shipping_container>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID) && !string.IsNullOrEmpty(n.LPN_NO))
                .Select(n => n.LPN_NO)
                .Distinct()
                .ToList();
            // With no LPN found, nothing is reopened and the converge release below is skipped as
            // well.
            if (lpnNos.Count == 0)
                return;

            foreach (String lpnNo in lpnNos)
            {
                // containerService is shared, so Init rebinds it to each LPN before Order is read;
                // an LPN with no order is skipped.
                containerService.Init(lpnNo);
                if (containerService.Order is not null)
                    containerService.ReOpen();
            }

            ReleaseLocConvergeHoldByShippingContainerReviewed();
        }

        /// <summary>
        /// Returns true when locConverge is blank, or when some container outside
        /// shippingContainerIds at that location still has status New, PartPick, Pick or
        /// PartReview; the caller skips the location in either case.
        /// </summary>
        public bool IsReviewedAllBindingContainer(List<string> shippingContainerIds, string locConverge)
        {
            if (string.IsNullOrWhiteSpace(locConverge))
                return true;

            int?[] unreviewedStatus = new int?[] {
                ShippingContainerStatus.New,
                ShippingContainerStatus.PartPick,
                ShippingContainerStatus.Pick,
                ShippingContainerStatus.PartReview
            };

            return repo.GetQueryableByQuery<shipping_container>(n => !shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID) && n.LOC_CONVERGE == locConverge && unreviewedStatus.Contains(n.STATUS)).Any();
        }

        /// <summary>
        /// Frees the converge locations of the reopened containers that this order's wave holds,
        /// once no other container there waits for review (as QUARETORService does).
        /// </summary>
        private void ReleaseLocConvergeHoldByShippingContainerReviewed()
        {
            // Null when the order is missing or has no wave; every location is then skipped below.
            var waveId = repo.GetByID<shipping_order>(shippingOrderId)?.WAVE_ID;
            // Maps each converge location to the given containers on it: C1 and C2 on L1 plus C3
            // on L2 give {L1: [C1, C2], L2: [C3]}.
            var locHoldCache = repo.GetQueryableByQuery<shipping_container>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID) && !string.IsNullOrEmpty(n.LOC_CONVERGE), false)
                .Select(n => new { n.LOC_CONVERGE, n.SHIPPING_CONTAINER_ID }).ToList()
                .GroupBy(a => a.LOC_CONVERGE).ToDictionary(a => a.Key, v => v.Select(s => s.SHIPPING_CONTAINER_ID).ToList());
            foreach (var locCache in locHoldCache)
            {
                if (IsReviewedAllBindingContainer(locCache.Value, locCache.Key))
                {
                    continue;
                }
                var locConverge = repo.GetByID<location_converge>(locCache.Key);
                // Only a hold whose LOC_UDF2 equals this order's wave is cleared; a location held
                // by another wave is left as it is.
                if (locConverge == null || string.IsNullOrEmpty(waveId) || locConverge.LOC_UDF2 != waveId)
                {
                    continue;
                }
                locConverge.LOC_UDF2 = null;
                // Hands the change to the unit-of-work wrapper; no save happens in this method.
                unitOfWorkWrap.Update(locConverge);
            }
        }
    }
}
