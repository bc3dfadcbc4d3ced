/*
 * Filters candidate locations for the double-extension mode of a putaway rule. The constructor
 * resolves the repository and the passage cache, and Init resets the providers and the group map.
 * SetOptions stores the rule and, when the rule has a DOUBLE_EXTENSION_MODE and location ids are
 * given, loads those locations. It also builds a map from each location group to its locations
 * that hold stock or are targets of processing tasks. SetProcessingTask must therefore come before
 * SetOptions for task targets to count, and Init before SetOptions because it creates the map.
 * IsVaildLoc then checks the passage availability and the location's record against the mode;
 * IsVaild requires gray-box mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.PutawayLoc;

namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    /// <summary>
    /// 货位双伸
    /// </summary>
    public partial class PTS12PutawayStrategy : IPutawayStrategy
    {
        private Quantum.Framework.IWmsWorkContext unity = null;
        private CrudRepositoryBase repo = null;
        private CacheDoubleExtensionPassageData cachePassageData = null;
        private putaway_rule_detail rule = null;
        private List<location> locations = null;
        /// <summary>
        /// Holds only groups with at least one occupied location, so ContainsKey means "the group
        /// has something in it".
        /// </summary>
        private Dictionary<string, List<location>> locGroupInvLocMap = null;
        private List<putaway_task_detail> tasks = null;
        public List<PutawayStrategyProvider> Providers { get; private set; }

        public PTS12PutawayStrategy(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.cachePassageData = unity.Resolve<CacheDoubleExtensionPassageData>();
        }

        /// <summary>
        /// The given locations that hold stock (INV_QTY above 0) or are the target of a putaway task
        /// being processed (SetProcessingTask), which fills them.
        /// </summary>
        private List<string> GetHasInvLocIds(List<string> locIds)
        {
            // A single query returns the distinct locations with positive stock.
            var result = repo.GetQueryableByQuery<vinventory>(x => locIds.Contains(x.LOC) && x.INV_QTY > 0)
                .Select(x => x.LOC).Distinct().ToList();
            if (tasks != null)
            {
                // A task's TO_LOC wins over its SUGGEST_LOC. Ids that are empty, outside locIds or
                // already counted are skipped.
                result.AddRange(tasks.Select(x => string.IsNullOrEmpty(x.TO_LOC) ? x.SUGGEST_LOC : x.TO_LOC)
                    .Where(x => !string.IsNullOrEmpty(x) && locIds.Contains(x) && !result.Contains(x)).Distinct());
            }
            return result;
        }

        public void Init(putaway_strategy strategy, putaway_detail data)
        {
            Providers = new List<PutawayStrategyProvider>();
            // A new map on each Init, so options set before Init are lost.
            locGroupInvLocMap = new Dictionary<string, List<location>>();
        }

        public void SetProcessingTask(List<putaway_task_detail> tasks)
        {
            this.tasks = tasks;
            // The passage cache gets the same tasks so that its availability check can take them
            // into account.
            cachePassageData.SetProcessingTask(tasks);
        }

        public string GetRuleCondition()
        {
            return string.Empty;
        }

        public bool IsVaild()
        {
            var result = CommonMethod.IsGrayBoxMode(unity);
            if (!result)
            {
                LogEx.LogError(C.R("非灰盒模式，不能使用双伸货位策略"));
            }

            return result;
        }

        public bool IsVaildLoc(string locId)
        {
            // No rule, or a rule without a mode, lets every location pass.
            if (string.IsNullOrEmpty(rule?.DOUBLE_EXTENSION_MODE))
            {
                return true;
            }

            var loc = locations?.Find(x => x.LOC == locId);
            // Rejects locations that are not among the loaded ones, have no group, or have a
            // passage missing or below 1. If SetOptions got no LocIds, locations is null and every
            // location fails here.
            if (string.IsNullOrEmpty(loc?.LOC_GROUP) || loc.PASSAGE.GetValueOrDefault() < 1)
            {
                return false;
            }

            // The passage is registered with the cache before availability is asked.
            cachePassageData.Register(loc.PASSAGE.Value);
            if (!cachePassageData.IsAvailablePassage())
            {
                return false;
            }

            if (rule.DOUBLE_EXTENSION_MODE
                == SCM.WMS7.DTO.Enum.DoubleExtensionMode.A1.OrdinalCode())
            {
                // Mode A1 accepts only an A2-record location whose group has no occupied location.
                if (loc.DOUBLE_EXTENSION_RECORD
                    == SCM.WMS7.DTO.Enum.DoubleExtensionLocRecor.A2.OrdinalCode())
                {
                    if (!locGroupInvLocMap.ContainsKey(loc.LOC_GROUP))
                    {
                        return true;
                    }
                }
            }
            else if (rule.DOUBLE_EXTENSION_MODE
                == SCM.WMS7.DTO.Enum.DoubleExtensionMode.A2.OrdinalCode())
            {
                if (loc.DOUBLE_EXTENSION_RECORD
                    == SCM.WMS7.DTO.Enum.DoubleExtensionLocRecor.A1.OrdinalCode())
                {
                    // Mode A2 accepts an A1-record location that is itself empty while an
                    // A2-record location in its group is occupied.
                    if (!IsHasInv(loc.LOC_GROUP, locId) && IsDeepHasInv(loc.LOC_GROUP))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void SetOptions(PtStrategyOptions options)
        {
            if (options?.Rule != null)
            {
                this.rule = options.Rule;
                // Without a mode, locations and the map stay unloaded; IsVaildLoc never reads them
                // in that case.
                if (!string.IsNullOrEmpty(rule.DOUBLE_EXTENSION_MODE)
                    && options.LocIds != null)
                {
                    InitLocations(options.LocIds);
                    InitLocGroupInvLocMap();
                }
            }
        }

        private void InitLocations(List<string> locIds)
        {
            this.locations = repo.GetByIDs<location>(x => x.LOC, locIds, false);
        }

        private void InitLocGroupInvLocMap()
        {
            // Only distinct, non-empty groups are used; with none, the map stays empty.
            var locGroupIds = locations.Where(x => !string.IsNullOrEmpty(x.LOC_GROUP))
                .Select(x => x.LOC_GROUP).Distinct().ToList();
            if (!locGroupIds.Any())
            {
                return;
            }

            // Loads every member of those groups, not just the given ids. For example, given [L1]
            // where group G holds L1 and a stocked L2, the map gets G → [L2].
            var locDetails = repo.GetByIDs<location>(x => x.LOC_GROUP, locGroupIds, false);
            var locIdDetails = locDetails.Select(x => x.LOC).ToList();
            var hasInvLocIds = GetHasInvLocIds(locIdDetails);
            if (!hasInvLocIds.Any())
            {
                return;
            }

            var groups = locDetails.GroupBy(x => x.LOC_GROUP);
            foreach (var group in groups)
            {
                // Only occupied members are kept, so a group with no stock and no task target gets
                // no entry.
                var locs = group.Where(x => hasInvLocIds.Contains(x.LOC)).ToList();
                if (locs.Any())
                {
                    locGroupInvLocMap.Add(group.Key, locs);
                }
            }
        }

        private bool IsHasInv(string locGroup, string loc)
        {
            return locGroupInvLocMap.ContainsKey(locGroup)
                && locGroupInvLocMap[locGroup].Exists(x => x.LOC == loc);
        }

        private bool IsDeepHasInv(string locGroup)
        {
            if (locGroupInvLocMap.ContainsKey(locGroup))
            {
                return locGroupInvLocMap[locGroup].Exists(
                    x => x.DOUBLE_EXTENSION_RECORD
                        == SCM.WMS7.DTO.Enum.DoubleExtensionLocRecor.A2.OrdinalCode());
            }

            return false;
        }
    }
}
