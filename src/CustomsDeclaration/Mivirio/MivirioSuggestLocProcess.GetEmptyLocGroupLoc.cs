/*
 * Builds location suggestions for put-away. Init combines the shared location list, passage
 * status, zone lists, an optional height class and optional caller filters into a height-ordered
 * location query. It also builds a query of stocked inventory rows, plus lists of groups holding
 * stock and groups containing a location that is not OK. GetEmptyLocGroupLoc picks groups with no
 * stock and no problem location. GetPartEmtpyLocGroupLoc picks unstocked locations inside groups
 * that already hold stock. Both methods append to one result list that Init resets, so calling
 * both after a single Init returns combined results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.Mivirio;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    public class MivirioSuggestLocProcess
    {
        CrudRepositoryBase repo;
        IWmsWorkContext unity;

        /// <summary>
        /// If this matches none of the three MivirioUtil height constants, including the default
        /// empty string, no height filter is added.
        /// </summary>
        string lpnHeight;

        IQueryable<location> locQuery;
        public IQueryable<location> LocQuery
        {
            get { return locQuery; }
        }

        IQueryable<vinventory_location> invLocQuery;
        public IQueryable<vinventory_location> InvLocQuery
        {
            get { return invLocQuery; }
        }

        /// <summary>
        /// Distinct groups that hold stock according to invLocQuery, captured once when Init runs.
        /// </summary>
        List<string> invLocGroupList;

        /// <summary>
        /// Built from all locations, not from the filtered locQuery, so a bad location outside the
        /// chosen zones still excludes its whole group.
        /// </summary>
        List<string> expectionLocGroupList;

        //单库位空货位组
        bool isSingleLoc;
        /// <summary>
        /// Both Get methods add to this list without clearing it; only Init creates a new one.
        /// </summary>
        List<string> suggestLocs;

        /// <summary>
        /// Loaded before locQuery is built, because the location filter checks each PASSAGE against
        /// it.
        /// </summary>
        List<decimal> badPassageIdList;

        MivirioCommonProcess mivirioCommonProcess;

        public MivirioSuggestLocProcess(IWmsWorkContext _unity)
        {
            unity = _unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            mivirioCommonProcess = unity.Resolve<MivirioCommonProcess>();
        }

        /// <summary>
        /// Minimum location HEIGHT for each container height class. For example, a MiddleLpnHight
        /// container needs HEIGHT &gt;= 1.8, so a 1.5 location is dropped.
        /// </summary>
        public decimal highLocHeight = (decimal)2.1;
        public decimal middleLocHeight = (decimal)1.8;
        public decimal shortLocHeight = (decimal)1.5;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="_lpnHeight">库满堆叠id</param>
        public void Init(string _zoneA01, string _zoneA02, bool _isSingleLoc, string _lpnHeight = "", Expression<Func<location, bool>> locFilter = null, Expression<Func<vinventory_location, bool>> invLocFilter = null)
        {
            lpnHeight = _lpnHeight;
            suggestLocs = new List<string>();
            isSingleLoc = _isSingleLoc;
            badPassageIdList = repo.GetByQuery<passage>(x => x.STATUS != LocStatus.OK, true, false).Select(x => x.PASSAGE_ID).ToList();


            // A location with no PASSAGE passes the filter; one with a passage passes only if that
            // passage's status is OK.
            locQuery = mivirioCommonProcess.AllLocations
                .Where(x => x.IS_ACTIVE == "Y" && x.STATUS == LocStatus.OK && x.LOC_USAGE_SC != "OutLoc" && !string.IsNullOrEmpty(x.LOC_GROUP) && (x.PASSAGE == null || !badPassageIdList.Contains(x.PASSAGE.Value))).AsQueryable();

            if (locFilter != null)
            {
                locQuery = locQuery.Where(locFilter);
            }

            BuildLocQuery(_zoneA01, _zoneA02);

            // Ascending height makes each group's lowest suitable location come first. Because
            // grouping happens in memory afterwards, groups keep the order of their first
            // location.
            locQuery = locQuery.OrderBy(x => x.HEIGHT);

            // Counts only rows with a positive quantity, a group and a real container; "N/A" and
            // empty LPN_IDs are excluded.
            invLocQuery = repo.GetQueryableByQuery<vinventory_location>(x => x.INV_QTY > 0 && !string.IsNullOrEmpty(x.LOC_GROUP) && x.LPN_ID != "N/A" && !string.IsNullOrEmpty(x.LPN_ID));

            if (invLocFilter != null)
            {
                invLocQuery = invLocQuery.Where(invLocFilter);
            }

            invLocGroupList = invLocQuery.Select(x => x.LOC_GROUP).Distinct().ToList();
            expectionLocGroupList = mivirioCommonProcess.AllLocations.Where(x => x.STATUS != LocStatus.OK).Select(x => x.LOC_GROUP).Distinct().ToList();

            LogEx.LogInfo("异常货位组" + string.Join(",", expectionLocGroupList));
        }

        void BuildLocQuery(string _zoneA01, string _zoneA02)
        {
            switch (lpnHeight)
            {
                //上架时，高度满足（21以上），没有散箱的空货位或半满货位
                case MivirioUtil.HighLpnHight: locQuery = locQuery.Where(x => x.HEIGHT >= highLocHeight); break;
                //上架时，高度满足（18以上），没有散箱的空货位或半满货位
                case MivirioUtil.MiddleLpnHight: locQuery = locQuery.Where(x => x.HEIGHT >= middleLocHeight); break;
                //上架时，高度满足（15以上），没有散箱的空货位或半满货位
                case MivirioUtil.ShortLpnHight: locQuery = locQuery.Where(x => x.HEIGHT >= shortLocHeight); break;
            }

            List<string> zoneIds = new List<string>();

            // Both zone arguments are comma-separated lists and are merged into one list.
            if (!string.IsNullOrEmpty(_zoneA01))
            {
                zoneIds.AddRange(_zoneA01.Split(",").ToList());
            }
            if (!string.IsNullOrEmpty(_zoneA02))
            {
                zoneIds.AddRange(_zoneA02.Split(",").ToList());
            }

            if (StringHelper.IsEmpty(zoneIds))
            {
                // With no zone IDs, the query keeps every zone.
                return;
            }
            locQuery = locQuery.Where(x => zoneIds.Contains(x.ZONE_ID));
        }

        public List<string> GetEmptyLocGroupLoc(int emptyLocCount)
        {
            //获取空的货位组 
            var locGroups = locQuery.Where(x => !invLocGroupList.Contains(x.LOC_GROUP) && !expectionLocGroupList.Contains(x.LOC_GROUP)).ToList().GroupBy(m => m.LOC_GROUP).ToList();

            //满足条件
            if (isSingleLoc)
            {
                //如果是单货位的话
                var result = locGroups.Where(group => group.Count() == emptyLocCount);

                if (result.Any())
                {
                    /*
                     *单库位：1.得到符合条件的货位组
                               2.按顺序取第一个可用货位组
                               3.按优先级排序取货位（比如数字小的（近））
                    */
                    suggestLocs.Add(mivirioCommonProcess.GetSuggestLoc(result.First().ToList()).FirstOrDefault());
                }
            }
            else
            {
                /*
                    非单货位：1.得到符合条件的货位组
                              2.按顺序取一个可用货位组
                              
                */
                //非单货位
                var result = locGroups.OrderBy(c => c.Count()).Where(x => x.Count() >= emptyLocCount);

                if (result.Any())
                {
                    suggestLocs.AddRange(mivirioCommonProcess.GetSuggestLoc(result.First().ToList()));
                }
            }

            // If no group matched, suggestLocs is returned unchanged, so it may be empty or hold
            // results from an earlier call.
            LogEx.LogInfo("满足上架条件,货位" + string.Join(",", suggestLocs));
            return suggestLocs;
        }

        public List<string> GetPartEmtpyLocGroupLoc(int emptyLocCount = 1)
        {
            // Locations from stocked groups that passed locQuery, loaded once and then split by
            // group in memory.
            var queryInvLocGroup = locQuery.Where(x => invLocGroupList.Contains(x.LOC_GROUP)).ToList();
            var queryInvLoc = invLocQuery.Where(x => invLocGroupList.Contains(x.LOC_GROUP));

            foreach (var item in invLocGroupList)
            {
                // These are the locations in this group that hold stock; the rest of the group's
                // locations are the empty positions.
                var invGroupLocs = queryInvLoc.Where(x => x.LOC_GROUP == item).Select(x => x.LOC).Distinct().ToList();

                //获取每个半满货位的空货位
                var queryData = queryInvLocGroup.Where(x => x.LOC_GROUP == item && !invGroupLocs.Contains(x.LOC)).ToList();

                suggestLocs.AddRange(mivirioCommonProcess.GetSuggestLoc(queryData));
            }

            return suggestLocs;
        }

        private bool BuildLocations(location x)
        {
            if (x.IS_ACTIVE == "Y" && x.STATUS == "OK" && x.LOC_USAGE_SC != "OutLoc" && !string.IsNullOrEmpty(x.LOC_GROUP))
            {
                return !badPassageIdList.Contains(x.PASSAGE.Value);
            }
            return false;
        }
    }
}
