/*
 * Decides whether a putaway detail's LPN can use this strategy and gathers what location choice
 * needs. Init resets Providers and reads the LPN id. It then either finds a location already being
 * put away, which GetRuleCondition turns into a SQL filter, or loads the active lpn_loc_used rows
 * for the LPN's type. IsVaild reports true only while lpnId remains set. Init clears it when the
 * LPN has no type or no active rows, and it is never set when the detail has no LPN.
 * OccupyAdjoinLocs records a provider for a location whose neighbours on exactly one side are all
 * available, and MatchLocUsed picks the usage row for a location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    /// <summary>
    /// 剩余空间最小上架策略
    /// </summary>
    public partial class PTS10PutawayStrategy : IPutawayStrategy
    {
        protected Quantum.Framework.IWmsWorkContext unity = null;
        private CrudRepositoryBase repo = null;

        private string lpnId = null;
        private string putawayingLoc = null;
        private List<lpn_loc_used> lpnLocUseds = null;
        private List<putaway_task_detail> tasks = null;
        private CacheLocationData locInfo = null;
        public List<PutawayStrategyProvider> Providers { get; private set; }

        public void Init(putaway_strategy strategy, putaway_detail data)
        {
            Providers = new List<PutawayStrategyProvider>();
            // data may be null; a missing LPN id ends Init here with only an empty provider list.
            lpnId = CommonMethod.GetRealString(data?.LPN_ID);
            if (string.IsNullOrEmpty(lpnId))
            {
                return;
            }

            // A location already being put away takes priority. lpnLocUseds stays unloaded and
            // lpnId stays set, so the strategy stays valid.
            putawayingLoc = GetPutawayingLoc();
            if (!string.IsNullOrEmpty(putawayingLoc))
            {
                return;
            }

            lpnLocUseds = GetLpnLocUsed();
            if (lpnLocUseds.Count == 0)
            {
                // Clearing lpnId is what makes IsVaild return false when no usage rows apply.
                lpnId = null;
            }
        }

        private List<lpn_loc_used> GetLpnLocUsed()
        {
            // The type comes from the lpn row; a missing row or an empty type also clears lpnId.
            var lpnType = repo.Get<lpn>(n => n.LPN_ID == lpnId, false)?.LPN_TYPE_SC;
            if (string.IsNullOrEmpty(lpnType))
            {
                lpnId = null;
                return new List<lpn_loc_used>();
            }

            return repo.GetByQuery<lpn_loc_used>(n => n.LPN_TYPE_SC == lpnType && n.IS_ACTIVE == "Y", true, false);
        }

        public void SetProcessingTask(List<putaway_task_detail> tasks)
        {
            this.tasks = tasks;
        }

        public string GetRuleCondition()
        {
            if (!string.IsNullOrEmpty(putawayingLoc))
            {
                // Single quotes are doubled so the id stays one SQL literal: O'K becomes 'O''K'.
                return $" AND LOCATION.LOC = '{putawayingLoc.Replace("'", "''")}'";
            }

            return string.Empty;
        }

        public bool IsVaild()
        {
            var result = !string.IsNullOrEmpty(CommonMethod.GetRealString(lpnId));
            return result;
        }

        private bool OccupyAdjoinLocs(
            location loc,
            int col,
            List<location> occupyAdjoinLocs,
            int occupyAdjoinLocCount)
        {
            // The two functions walk right then left. For col 5 and count 2, the first pass checks
            // columns 6 and 7 and the second checks 4 and 3. Each pass stops at the first missing
            // column.
            Func<int, int, int>[] funcs = { (i, j) => i + j, (i, j) => i - j };
            var occupyLocs = new List<location>();
            var result = false;
            foreach (var func in funcs)
            {
                for (var j = 1; j <= occupyAdjoinLocCount; j++)
                {
                    var occupyLocCol = func(col, j).ToString();
                    var occupyLoc = occupyAdjoinLocs.FirstOrDefault(n => n.COLUMN == occupyLocCol);
                    if (occupyLoc == null)
                    {
                        break;
                    }

                    occupyLocs.Add(occupyLoc);
                }

                // A side counts only when all count neighbours exist. If both sides succeed, the
                // location is ambiguous: the provider added for the first side is removed and
                // false is returned.
                if (occupyLocs.Count == occupyAdjoinLocCount)
                {
                    if (result)
                    {
                        Providers.RemoveAll(n => n.Loc == loc.LOC);
                        return false;
                    }

                    Providers.Add(new PutawayStrategyProvider
                    {
                        Loc = loc.LOC,
                        OccupyAdjoinLocs = occupyLocs.Select(n => n.LOC).ToList()
                    });
                    result = true;
                }

                // Cleared so that the second side is counted from zero.
                occupyLocs.Clear();
            }

            return result;
        }

        private lpn_loc_used MatchLocUsed(location loc)
        {
            // Rows are tried in list order and the first match wins; a blank category or usage
            // matches any location.
            for (var i = 0; i < lpnLocUseds.Count; i++)
            {
                var lpnLocUsed = lpnLocUseds[i];
                if (string.IsNullOrEmpty(lpnLocUsed.LOC_CATEGORY_SC)
                    || lpnLocUsed.LOC_CATEGORY_SC == loc.LOC_CATEGORY_SC)
                {
                    if (string.IsNullOrEmpty(lpnLocUsed.LOC_USAGE_SC)
                        || lpnLocUsed.LOC_USAGE_SC == loc.LOC_USAGE_SC)
                    {
                        return lpnLocUsed;
                    }
                }
            }

            return null;
        }

        public void SetOptions(PtStrategyOptions options)
        {
        }
    }
}
