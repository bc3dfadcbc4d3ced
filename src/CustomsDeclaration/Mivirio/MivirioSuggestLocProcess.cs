/*
 * Suggests target locations for a pallet. locQuery holds candidate locations, invLocQuery the
 * stock rows, invLocGroupList the groups that already hold stock, and expectionLocGroupList the
 * groups to skip. GetEmptyLocGroupLoc picks from groups without stock, and GetPartEmtpyLocGroupLoc
 * takes the free locations inside stocked groups; both order codes through
 * MivirioCommonProcess.GetSuggestLoc. Both append to the shared suggestLocs list and return it, so
 * results from successive calls accumulate on the instance.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Device;
using SCM.WMS7.Service.Device.Processor;
using SCM.WMS7.Service.Device.Util;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    /// <summary>
    /// 建议货位
    /// </summary>
    public class MivirioSuggestLocProcess
    {
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        private string lpnHeight;
        private IQueryable<location> locQuery;
        private IQueryable<vinventory_location> invLocQuery;
        private List<string> invLocGroupList;
        private List<string> expectionLocGroupList;
        private bool isSingleLoc;
        /// <summary>
        /// Collects codes across both suggestion methods; it is returned directly, so callers
        /// receive the live list.
        /// </summary>
        private List<string> suggestLocs;
        private List<decimal> badPassageIdList;
        private MivirioCommonProcess mivirioCommonProcess;
        public IQueryable<location> LocQuery
        {
            get
            {
                return locQuery;
            }
        }

        public IQueryable<vinventory_location> InvLocQuery
        {
            get
            {
                return invLocQuery;
            }
        }

        /// <summary>
        /// 如果有指定库存，并且库存不是一整个托盘。则需要找同组的货位。不需要判断货位托盘高度
        /// 如果没有分组货位，再考虑其他托盘的货位
        /// 如果是分组的，则会按货位组推荐
        /// 
        /// </summary>
        /// <param name="emptyLocCount"></param>
        /// <returns></returns>
        public List<string> GetEmptyLocGroupLoc(int emptyLocCount)
        {
            // Candidate locations outside stocked and excluded groups are loaded, then grouped by
            // LOC_GROUP in memory; each group's size is its number of candidate locations.
            var locGroupLocs = locQuery.Where(x => !invLocGroupList.Contains(x.LOC_GROUP) && !expectionLocGroupList.Contains(x.LOC_GROUP)).ToList().GroupBy(x => x.LOC_GROUP).ToList();
            location suggestLoc = new location();
            if (isSingleLoc)
            {
                // Single-location case: the first group with exactly emptyLocCount locations
                // contributes only its first sorted code, and no exact match adds nothing. E.g.
                // group sizes 1, 3, 4 with count 2 add nothing.
                var locGroupEmptyCount = locGroupLocs.Where(group => group.Count() == emptyLocCount);
                if (locGroupEmptyCount.Any())
                {
                    suggestLocs.Add(mivirioCommonProcess.GetSuggestLoc(locGroupEmptyCount.First().ToList()).FirstOrDefault());
                }
            }
            else
            {
                // Multi-location case: the smallest group with at least emptyLocCount locations
                // contributes all its codes in sorted order; with sizes 1, 3, 4 and count 2, the
                // size-3 group is taken.
                var locGroupEmptyCount = locGroupLocs.OrderBy(c => c.Count()).Where(x => x.Count() >= emptyLocCount);
                if (locGroupEmptyCount.Any())
                {
                    suggestLocs.AddRange((mivirioCommonProcess.GetSuggestLoc(locGroupEmptyCount.First().ToList())));
                }
            }
            // 未考虑货位已有订单预占
            LogEx.LogInfo("满足上架条件,货位" + string.Join(",", suggestLocs));
            return suggestLocs;
        }

        /// <summary>
        /// 获取部分空货位的组
        /// </summary>
        /// <param name="emptyLocCount"></param>
        /// <returns>组的空货位</returns>
        public List<string> GetPartEmtpyLocGroupLoc(int emptyLocCount = 1)
        {
            var locs = locQuery.Where(x => invLocGroupList.Contains(x.LOC_GROUP)).ToList();
            var invLocGroupLocs = invLocQuery.Where(x => invLocGroupList.Contains(x.LOC_GROUP));
            foreach (var item in invLocGroupList)
            {
                // Each group's stocked codes come from a fresh query on every iteration. The
                // group's candidate locations without stock are appended in sort order, group by
                // group, in list order.
                var invGroupLocs = invLocGroupLocs.Where(x => x.LOC_GROUP == item).Select(x => x.LOC).Distinct().ToList();
                var emptyLocsInfo = locs.Where(x => x.LOC_GROUP == item && !invGroupLocs.Contains(x.LOC));
                suggestLocs.AddRange(mivirioCommonProcess.GetSuggestLoc(emptyLocsInfo.ToList()));
            }
            return suggestLocs;
        }

        private bool BuildLocations(location x)
        {
            // Same test as the move generator's, but it also excludes locations whose LOC_USAGE_SC
            // is "OutLoc"; a qualifying location without PASSAGE throws on .Value.
            if (x.IS_ACTIVE == "Y" && x.STATUS == "OK" && x.LOC_USAGE_SC != "OutLoc" && !string.IsNullOrEmpty(x.LOC_GROUP))
            {
                return !badPassageIdList.Contains(x.PASSAGE.Value);
            }
            return false;
        }
    }
}
