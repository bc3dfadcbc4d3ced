/*
 * Sorts candidate putaway locations by how close each one's PK_LOGICAL_LOC number is to that of
 * the request's reference location. The candidates come from SetLocs, or from the base rule
 * strategy's BuildLoc when none were set. The list comes back unchanged when it is empty, when the
 * reference location is not found, or when the reference's number cannot be used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction.STD
{
    public class ReferenceShortFunction : PutawayConfigureRuleStrategy
    {
        /// <summary>
        /// Candidate codes. Once the base strategy fills this, the same instance reuses it on later
        /// calls instead of building the list again.
        /// </summary>
        List<string> locs;

        public ReferenceShortFunction(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        public void SetLocs(List<string> locs)
        {
            this.locs = locs;
        }

        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            if (locs == null)
            {
                locs = base.BuildLoc(request);
            }
            if (!locs.Any())
                return locs;

            // The lookup only matches a row whose PK_LOGICAL_LOC is not empty, so a reference
            // without one counts as missing.
            var referenceLoc = ReferenceLocation(request.ReferenceLoc);
            if (referenceLoc == null)
                return locs;
            return SortLoationsByReferenceLoc(referenceLoc, locs);
        }

        /// <summary>
        /// Ranks each location by the absolute distance between its number and the reference
        /// number, e.g. reference 10 with candidates numbered 8, 13 and unparsable gives 2, 3 and
        /// int.MaxValue, so the order is 8, 13, then the unparsable one. OrderBy is stable, so ties
        /// keep GetLocations' order.
        /// </summary>
        private List<string> SortLoationsByReferenceLoc(location referenceLoc, List<string> locs)
        {
            int referencePkLogicLoc = 0;
            int.TryParse(referenceLoc.PK_LOGICAL_LOC, out referencePkLogicLoc);
            // A reference number that does not parse, or parses to 0, leaves the original order.
            if (referencePkLogicLoc == 0) return locs;

            // Only codes found in the location table come back, so unknown codes are dropped from
            // the sorted result.
            var locations = GetLocations(locs);
            var locDic = new Dictionary<location, int>();
            locations.ForEach(x =>
            {
                if (!locDic.ContainsKey(x))
                {
                    int pkLogicLoc = 0;
                    int.TryParse(x.PK_LOGICAL_LOC, out pkLogicLoc);
                    // An unusable number is ranked last rather than being left out.
                    if (pkLogicLoc == 0) { locDic.Add(x, int.MaxValue); return; }
                    var diff = Math.Abs(pkLogicLoc - referencePkLogicLoc);
                    locDic.Add(x, diff);
                }
            });
            return locDic.OrderBy(a => a.Value).Select(x => x.Key.LOC).ToList();
        }

        /// <summary>
        /// 获取库位集合信息
        /// </summary>
        /// <param name="locs"></param>
        /// <returns></returns>
        public List<location> GetLocations(List<string> locs)
        {
            // Ordered by PK_LOGICAL_LOC as stored, which decides the order of ties in the distance
            // sort.
            return aini.GetQueryableByQuery<location>(n => locs.Contains(n.LOC)).OrderBy(n => n.PK_LOGICAL_LOC).ToList();
        }

        /// <summary>
        /// 根据首选库位信息
        /// </summary>
        /// <param name="referenceLoc"></param>
        private location ReferenceLocation(string referenceLoc)
        {
            return aini.Get<location>(a => a.LOC == referenceLoc && !String.IsNullOrEmpty(a.PK_LOGICAL_LOC));
        }
    }
}
