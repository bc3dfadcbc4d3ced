/*
 * Base stock-move generator that subclasses extend. The constructor resolves the repository,
 * MivirioCommonProcess and MivirioSuggestLocProcess from the work context and starts an empty
 * filter list, and protected fields hold the inventory, location, query and zone state that
 * subclass steps share. GetProcessData and BuildInvMoveDetail return empty lists here.
 * FilterCanMoveInv checks a location group's stock rows before they are moved, and SortLocInv
 * orders those rows by the common process's location order. The private helpers read invLocQuery,
 * invLocList, allLocations, invLocGroupIdList and badPassageIdList, so these must be populated
 * before the helpers run.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.InvMove;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    public class MivirioDefaultGenerateInvMoveProcess : IGenerateInvMoveProcess
    {
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        protected IWmsWorkContext unity;

        public MivirioDefaultGenerateInvMoveProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            commonProcess = unity.Resolve<MivirioCommonProcess>();
            suggestLocProcess = unity.Resolve<MivirioSuggestLocProcess>();
            filterLocs = new List<string>();
        }

        protected List<vinventory> Invs;
        protected List<location> allLocations;
        protected List<location> locList;
        protected IQueryable<vinventory_location> invLocQuery;
        protected List<vinventory_location> invLocList;
        protected List<string> invLocGroupIdList;
        protected List<decimal> badPassageIdList;
        protected string fromZoneId;
        protected string toZoneId;
        protected List<string> ownerIds;
        protected List<string> skuIds;
        protected MivirioCommonProcess commonProcess;
        protected MivirioSuggestLocProcess suggestLocProcess;
        protected List<string> filterLocs;
        protected const int _2LocCount = 2;
        protected const int _4LocCount = 4;
        protected const int _8LocCount = 8;

        /// <summary>
        /// Narrows invLocQuery in place by zone, owner and SKU, so invLocQuery must already be set.
        /// Owners and SKUs arrive as comma-separated text, e.g. "O1,O2" becomes two ids. An empty
        /// argument adds no list of its own but leaves any list from an earlier call in place, and
        /// that list is then applied.
        /// </summary>
        private void BuildLocInvQuery(string _ownerIds, string _skuIds)
        {
            if (!string.IsNullOrEmpty(_ownerIds))
            {
                ownerIds = _ownerIds.Split(',').ToList();
            }
            if (!string.IsNullOrEmpty(_skuIds))
            {
                skuIds = _skuIds.Split(',').ToList();
            }
            if (!StringHelper.IsEmpty(fromZoneId))
            {
                // fromZoneId is a string, so this keeps rows whose ZONE_ID occurs within that
                // text.
                invLocQuery = invLocQuery.Where(x => fromZoneId.Contains(x.ZONE_ID));
            }
            if (!StringHelper.IsEmpty(ownerIds))
            {
                invLocQuery = invLocQuery.Where(x => ownerIds.Contains(x.OWNER_ID));
            }
            if (!StringHelper.IsEmpty(skuIds))
            {
                invLocQuery = invLocQuery.Where(x => skuIds.Contains(x.SKU_ID));
            }
        }

        /// <summary>
        /// 源数据过滤
        /// </summary>
        private void FilterInvLocGroup()
        {
            // Groups holding at least one location whose STATUS is not "OK" are collected from
            // allLocations.
            var badLocGroups = allLocations.Where(x => x.STATUS != "OK").Select(x => x.LOC_GROUP).Distinct().ToList();//库位异常
            var locGroups = invLocList.Where(x => x.ALLOCATED_QTY > 0
                                                  || x.PICKED_QTY > 0
                                                  || (x.PUTAWAY_QTY ?? 0) > 0
                                                  || x.HOLD_QTY > 0
                                                  || x.TAKEUP_QTY > 0
                                                  || x.INV_QTY > 0).Select(x => x.LOC_GROUP).Distinct().ToList();
            // Removes those groups from invLocGroupIdList, which must be set beforehand; Except
            // also drops duplicate group ids.
            invLocGroupIdList = invLocGroupIdList.Except(badLocGroups).ToList();
        }

        /// <summary>
        /// 获取移库数据
        /// </summary>
        /// <returns></returns>
        public virtual List<InvMoveDetailEditDTO> GetProcessData()
        {
            return new List<InvMoveDetailEditDTO>();
        }

        /// <summary>
        /// 组织数据
        /// </summary>
        /// <param name="locGroup"></param>
        /// <param name="locInvList"></param>
        /// <param name="emptyCount"></param>
        /// <param name="isSingleLoc"></param>
        /// <returns></returns>
        public virtual List<InvMoveDetailEditDTO> BuildInvMoveDetail(string locGroup, List<vinventory_location> locInvList, int emptyCount, bool isSingleLoc)
        {
            return new List<InvMoveDetailEditDTO>();
        }

        /// <summary>
        /// 过滤符合理货移动的库存
        /// </summary>
        /// <param name="locInvList"></param>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public virtual List<vinventory_location> FilterCanMoveInv(string groupId, List<vinventory_location> locInvList)
        {
            var canInvLocList = new List<vinventory_location>();
            // Either every row passes and the full input is returned in its order, or the first
            // failing row throws; an empty input returns an empty list.
            foreach (var item in locInvList)
            {
                // A null PUTAWAY_QTY compares false here, so only a positive pending putaway
                // blocks the move.
                if (item.PUTAWAY_QTY > 0)
                {
                    throw new BusinessException("货位组" + groupId + "有货位" + item.LOC + "未完成上架,不能进行理货移动");
                }
                else if (invLocList.Any(x => x.LOC == item.LOC && x.STATUS != "OK"))
                {
                    // The status check looks up the same LOC in invLocList, not in the passed
                    // rows, so invLocList must be loaded.
                    throw new BusinessException("货位组" + groupId + "有货位" + item.LOC + "为非正常状态,不能进行理货移动");
                }
                else
                {
                    canInvLocList.Add(item);
                }
            }
            return canInvLocList;
        }

        /// <summary>
        /// 对货位库存进行排序
        /// </summary>
        /// <param name="locList"></param>
        /// <param name="locInvList"></param>
        /// <returns></returns>
        public virtual List<vinventory_location> SortLocInv(List<location> locList, List<vinventory_location> locInvList)
        {
            var _locInvList = new List<vinventory_location>();
            // A single row is returned as the same list, without sorting.
            if (locInvList.Count == 1)
            {
                return locInvList;
            }
            else
            {
                // 多货位排序
                foreach (var item in commonProcess.SortLoc(locList))
                {
                    // Rows follow the order from commonProcess.SortLoc, which depends on its
                    // putdown flag. Rows whose LOC is absent from locList are dropped, and a
                    // location listed twice repeats its rows. E.g. sorted L1, L2 with rows for L2
                    // then L1 gives L1's rows, then L2's.
                    _locInvList.AddRange(locInvList.Where(x => x.LOC == item.LOC).ToList());
                }
            }
            return _locInvList; ;
        }

        private bool BuildLocations(location x)
        {
            // Keeps active, grouped, "OK" locations outside bad passages; PASSAGE is read through
            // .Value, so a qualifying location without a passage throws.
            if (x.IS_ACTIVE == "Y"
                && !string.IsNullOrEmpty(x.LOC_GROUP)
                && x.STATUS == "OK")
            {
                return !badPassageIdList.Contains(x.PASSAGE.Value);
            }
            return false;
        }

    }
}
