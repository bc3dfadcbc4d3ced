/*
 * Reorders inventory rows so picking cycles through passages, leaving the cycling rule itself to
 * subclasses through Cycle. ProcessSort returns the list untouched when no row's location has a
 * positive passage id. Otherwise it summarises the rows by LPN_ID, lets the subclass reorder the
 * summary rows, and maps the result back to the original rows. Passage ids come from the shared
 * location cache, which is first pointed at a location and then read.
 */
using Quantum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.SortStrategy;
using SCM.WMS7.Service.Inv.SummaryInv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Sort
{
    public abstract class PassageCycleBaseStrategy : SortStrategyChain
    {
        /// <summary>
        /// Works as a cursor: Register selects a location and GetLocation reads the one selected,
        /// so each lookup must do both steps together.
        /// </summary>
        private CacheLocationData locationData;

        protected AllocateShareData ShareData { get; private set; }

        private ISummaryInvProcessor summaryInvProcessor;

        protected PassageCycleBaseStrategy(CacheLocationData locationData, AllocateShareData shareData, ISummaryInvProcessor summaryInvProcessor)
        {
            this.locationData = locationData;
            this.ShareData = shareData;
            this.summaryInvProcessor = summaryInvProcessor;
        }

        protected bool HasPassageId(string loc)
        {
            return GetPassageId(loc) > 0;
        }

        /// <summary>
        /// A location with no PASSAGE value yields 0, so HasPassageId treats it like a location
        /// without a passage, and so does any negative id.
        /// </summary>
        protected decimal GetPassageId(string loc)
        {
            locationData.Register(loc);
            return locationData.GetLocation().PASSAGE.GetValueOrDefault();
        }

        /// <summary>
        /// Sorts ascending in place and returns the same list object.
        /// </summary>
        protected List<decimal> Sort(List<decimal> passageIds)
        {
            passageIds.Sort();
            return passageIds;
        }

        /// <summary>
        /// Returns the first index whose id is strictly greater than lastPassageId, and wraps to 0
        /// when there is none; for [1,3,5], last 3 gives 2, while last 5 or 0 gives 0.
        /// </summary>
        public int GetStartIndex(List<decimal> passageIds, decimal lastPassageId)
        {
            for (var i = 0; i < passageIds.Count; i++)
            {
                if (passageIds[i] > lastPassageId)
                {
                    return i;
                }
            }

            return 0;
        }

        protected override List<vinventory> ProcessSort(List<vinventory> invs)
        {
            if (!invs.Any(n => HasPassageId(n.LOC)))
            {
                return invs;
            }

            // Init must come before Summary. OrignalMapping afterwards expands the reordered
            // summary rows back into the rows that formed them.
            summaryInvProcessor.Init(new List<string> { "LPN_ID" });
            invs = summaryInvProcessor.Summary(invs, true);

            invs = Cycle(invs);
            return summaryInvProcessor.OrignalMapping(invs);
        }

        protected abstract List<vinventory> Cycle(List<vinventory> invs);
    }
}
