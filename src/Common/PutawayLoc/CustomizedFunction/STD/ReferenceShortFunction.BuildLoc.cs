/*
 * Orders putaway candidate locations by closeness to a reference location given in the request.
 * Candidates come from a list injected through SetLocs or, if none was injected, from the
 * inherited rule strategy. Both the reference location and the candidates are looked up in the
 * location table, and their PK_LOGICAL_LOC values are parsed as integers and compared by absolute
 * difference.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.SuggestLoc.PutawayStrategy;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction.STD
{
    /// <summary>
    /// 最近关联单最短路径上架
    /// </summary>
    public class ReferenceShortFunction: PutawayConfigureRuleStrategy
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase dataContext => aini;
        /// <summary>
        /// Candidate cache: once filled, either by SetLocs or by the first BuildLoc call, later
        /// BuildLoc calls on the same instance reuse it instead of rerunning the base search.
        /// </summary>
        List<string> locs;
        public ReferenceShortFunction(IWmsWorkContext unity) 
            : base(unity)
        {

        }

        public void SetLocs(List<string> locs)
        {
            this.locs = locs;
        }

        /// <summary>
        /// Returns the candidates unsorted when there are none or when no location matches
        /// request.ReferenceLoc with a non-empty PK_LOGICAL_LOC.
        /// </summary>
        public override List<string> BuildLoc(SuggestLocRequestDTO request)
        {
            if(locs==null)
            {
                locs = base.BuildLoc(request);
            }
            if (!locs.Any())
            {
                return locs;
            }
            location referenceLoc = ReferenceLocation(request.ReferenceLoc);
            if ((referenceLoc == null))
            {
                return locs;
            }
            return SortLoationsByReferenceLoc(referenceLoc, locs);
        }

        /// <summary>
        /// Example: reference 100, candidates with 95, 110 and "abc" get distances 5, 10 and
        /// int.MaxValue, giving the order 95, 110, "abc". Candidates missing from the location
        /// table drop out, because the list is rebuilt from GetLocations.
        /// </summary>
        private List<string> SortLoationsByReferenceLoc(location referenceLoc,List<string> locs)
        {
            int referencePkLogicLoc = 0;
            int.TryParse(referenceLoc.PK_LOGICAL_LOC,out referencePkLogicLoc);
            // A reference that fails to parse, or parses to 0, leaves the input order untouched.
            if (referencePkLogicLoc==0) { return locs; }
            List<location> locations = GetLocations(locs);
            Dictionary<location, int> locDic = new Dictionary<location, int>();
            locations.ForEach(x =>
            {
                if (!locDic.ContainsKey(x)) {
                    int veryPkLogicLoc = 0;
                    int.TryParse(x.PK_LOGICAL_LOC, out veryPkLogicLoc);
                    // Unparsable or zero positions get the largest distance so they sort last
                    // rather than being dropped.
                    if (veryPkLogicLoc == 0) {
                        locDic.Add(x, int.MaxValue);
                        return; }
                    int spacing = Math.Abs(veryPkLogicLoc- referencePkLogicLoc);
                    locDic.Add(x, spacing);
                }
            });
            // OrderBy is stable, so equal distances keep the PK_LOGICAL_LOC string order from
            // GetLocations.
            return locDic.OrderBy(a => a.Value).Select(x => x.Key.LOC)
            .ToList();
        }

        public List<location> GetLocations(List<string> locs)
        {
            return dataContext.GetQueryableByQuery<location>(n => locs.Contains(n.LOC))
                .OrderBy(n => n.PK_LOGICAL_LOC).ToList();
        }

        private location  ReferenceLocation(string referenceLoc)
        {
           return dataContext.Get<location>(a => a.LOC == referenceLoc && !string.IsNullOrEmpty(a.PK_LOGICAL_LOC));
        }
    }
}
