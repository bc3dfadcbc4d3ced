/*
 * Assigns each inventory count detail a count task number, grouping the details by the count
 * rule's task generation dimension so that every group shares one number. For SKU_LOC the grouping
 * comes from SkuLocGnerateTaskDimension. For the other dimensions, each location is mapped to a
 * group key: itself, its zone, its zone's area or its location group. One number is drawn per
 * distinct key and written back to the details through a location-to-task map. With setting
 * SYS-10189 on, a detail's location is its LPN's pallet position instead of its LOC, and the check
 * methods throw BusinessException before any number is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Quantum.Framework;
using Quantum.Framework.Core.SnowflakeID;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.InvCount.GenerateDetail.TaskDimension;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Contract.Enum;
using SCM.WMS7.Contract.Enum.OutBoundEnum;
using SCM.WMS7.DTO.Param.InvCount;
using SCM.WMS7.DTO.Param.Others;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Contract.Cache;

namespace SCM.WMS7.Service.Common.InvCount.GenerateDetail
{
    public partial class CalcInvCountDetailTaskIdDecorator : GenerateInvCountDetailDecorator
    {
        public CalcInvCountDetailTaskIdDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// The next count task numbers of the warehouse (INVCOUNT_TASK), count of them.
        /// </summary>
        private List<string> GenerateTaskIds(int count)
        {
            // A count of zero skips the number service and yields an empty list, for example when
            // no groups were formed.
            if (count <= 0)
            {
                return new List<string>();
            }
            // Draws all count numbers in one call for the warehouse from CommonMethod.GetWh;
            // Decorator indexes this list by group position, so it is expected to hold one entry
            // per group.
            return unity.Resolve<NextNumGenService>().GenNextNumStr(NextNumGenService.INVCOUNT_TASK, count, unity, CommonMethod.GetWh(unity));
        }

        public bool IsValid
        {
            get
            {
                // Without a task generation dimension on the rule, Decorator returns at once and
                // leaves every INVCOUNT_TASK_ID as it was.
                return !string.IsNullOrEmpty(Rule.TASK_GENERATION_DIMENSION);
            }
        }

        protected override void Decorator()
        {
            if (!IsValid)
            {
                return;
            }

            var dimension = Rule.TASK_GENERATION_DIMENSION;
            if (dimension == InvCountTaskDimension.SKU_LOC.ToString())
            {
                var calcor = unity.Resolve<SkuLocGnerateTaskDimension>();
                calcor.Init(Rule);
                // Group position i is paired with ids[i]; for example, three groups draw three
                // numbers, and every detail of the second group gets the second number.
                var groups = calcor.Group(Details);
                var ids = GenerateTaskIds(groups.Count());
                for (int i = 0; i < groups.Count; i++)
                {
                    foreach (var detail in calcor.GetDetails(groups[i]))
                    {
                        detail.INVCOUNT_TASK_ID = ids[i];
                    }
                }
                return;
            }

            var invList = new List<dynamic>();
            var idTaskIdMap = new Dictionary<string, string>();
            List<string> locIds = null;
            Dictionary<string, string> lpnLocMap = new Dictionary<string, string>();

            // Pallet mode groups only details whose LPN has a pallet position; when no detail has
            // an LPN, or none of those LPNs has a pallet position, the method returns without
            // setting any task id.
            if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10189"))
            {
                var lpnIds = Details.Where(x => !string.IsNullOrWhiteSpace(CommonMethod.GetRealString(x.LPN_ID))).Select(x => x.LPN_ID).Distinct().ToList();
                if (!lpnIds.Any())
                {
                    return;
                }

                var palletlpnLocs = repo.GetByIDs<lpn>(x => x.LPN_ID, lpnIds, false).Where(x => !string.IsNullOrWhiteSpace(x.PALLET_POSITION)).Select(x => new { LPN_ID = x.LPN_ID, PALLET_POSITION = x.PALLET_POSITION });
                if (!palletlpnLocs.Any())
                {
                    return;
                }

                // Maps each LPN to its pallet position for the lookup at the end, and locIds
                // becomes the distinct pallet positions rather than the details' LOC values.
                lpnLocMap = palletlpnLocs.ToDictionary(x => x.LPN_ID, x => x.PALLET_POSITION);
                locIds = palletlpnLocs.Select(x => x.PALLET_POSITION).Distinct().ToList();
            }
            else
            {
                locIds = Details.Select(n => n.LOC).Distinct().ToList();
            }

            // Runs in both modes, so a detail with an empty LOC is rejected even when its location
            // would come from a pallet position.
            CheckHasEmptyLoc(Details);
            List<location> locs = null;

            if (Rule.TASK_GENERATION_DIMENSION == InvCountTaskDimension.LOC.ToString())
            {//库位
                // The LOC dimension needs no location records, since each distinct location is its
                // own group; details at A1, A1 and B2 give two groups and two numbers.
                invList.AddRange(locIds.Select(n => new { Loc = n, Group = n }));
            }
            else
            {
                locs = repo.GetQueryableByQuery<location>(n => locIds.Contains(n.LOC)).AsNoTracking().ToList();
                // Every location must exist and have a zone before zone, area or location-group
                // keys can be read from it.
                CheckExistLocs(locIds, locs);
                CheckHasEmptyZone(locs);

                if (Rule.TASK_GENERATION_DIMENSION == InvCountTaskDimension.ZONE.ToString())
                {//库区
                    invList.AddRange(locs.Select(n => new { Loc = n.LOC, Group = n.ZONE_ID }));
                }
                else if (Rule.TASK_GENERATION_DIMENSION == InvCountTaskDimension.AREA.ToString())
                {//库房
                    var zoneIds = locs.Select(n => n.ZONE_ID).Distinct().ToList();
                    // Areas are found through the zones of the loaded locations, and a location's
                    // key is the AREA_ID of the first view row for its zone, so locations in
                    // different zones of one area share a task.
                    var ads = repo.GetQueryableByQuery<v_area_detail_distinct>(n => zoneIds.Contains(n.ZONE_ID)).AsNoTracking().ToList();
                    CheckExistArea(zoneIds, ads);
                    CheckHasEmptyArea(ads);
                    invList.AddRange(locs.Select(n => new
                    {
                        Loc = n.LOC,
                        Group = ads.First(m => m.ZONE_ID == n.ZONE_ID).AREA_ID
                    }));
                }
                else if (Rule.TASK_GENERATION_DIMENSION == InvCountTaskDimension.LOC_GROUP.ToString())
                {//货品货位组
                    invList.AddRange(locs.Select(n => new { Loc = n.LOC, Group = n.LOC_GROUP }));
                }
            }

            //开始分组
            var invGroups = invList.GroupBy(n => n.Group);
            // Draws one number per distinct group key, handed out in GroupBy's order; with A1 and
            // B2 in zone Z1 and C3 in zone Z2, A1 and B2 map to the first number and C3 to the
            // second.
            var tasks = GenerateTaskIds(invGroups.Count());
            int index = 0;
            foreach (var group in invGroups)
            {
                string taskId = tasks[index++];
                foreach (var item in group)
                {
                    // The map is keyed by location, so every detail resolved to the same location
                    // below gets the same task.
                    idTaskIdMap.Add(item.Loc, taskId);
                }
            }
            if (CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10189"))
            {
                // Details whose LPN has no pallet position are skipped and keep their current task
                // id.
                foreach (var item in Details.Where(x => x.LPN_ID != null && lpnLocMap.ContainsKey(x.LPN_ID)))
                {
                    item.INVCOUNT_TASK_ID = idTaskIdMap[lpnLocMap[item.LPN_ID]];
                }
            }
            else
            {
                foreach (var item in Details)
                {
                    // Each detail takes the task of its own LOC, so details sharing a location
                    // share a task.
                    item.INVCOUNT_TASK_ID = idTaskIdMap[item.LOC];
                }
            }

        }

        /// <summary>
        /// 检查是否所有库区都存在
        /// </summary>
        /// <param name="zoneIds"></param>
        /// <param name="ads"></param>
        private void CheckExistArea(List<string> zoneIds, List<v_area_detail_distinct> ads)
        {
            // Counts are compared first; when they differ only because the view returned more rows
            // than there are zones, Except finds no missing zone and the check passes.
            if (zoneIds.Count != ads.Count)
            {
                var areaIds = zoneIds.Except(ads.Select(n => n.ZONE_ID)).ToArray();
                if (areaIds.Length == 0) return;
                throw new BusinessException(string.Format(C.R("InvCount_GenerateDetail_000001"), C.R("ZONE_ID"), string.Join(",", areaIds)));
            }
        }

        /// <summary>
        /// 检查是否所有库位都存在
        /// </summary>
        /// <param name="locIds"></param>
        /// <param name="locs"></param>
        private void CheckExistLocs(List<string> locIds, List<location> locs)
        {
            // Throws listing the requested locations that have no location record; a count
            // mismatch with nothing missing passes.
            if (locIds.Count != locs.Count)
            {
                var unSelectLocIds = locIds.Except(locs.Select(n => n.LOC)).ToArray();
                if (unSelectLocIds.Length == 0) return;
                throw new BusinessException(string.Format(C.R("InvCount_GenerateDetail_000001"), C.R("LOC"), string.Join(",", unSelectLocIds)));
            }
        }

        /// <summary>
        /// 单据明细是否存在空库位
        /// </summary>
        /// <param name="details"></param>
        private void CheckHasEmptyLoc(List<inv_count_detail> details)
        {
            // Reports only the first detail with an empty LOC, naming the count id and that
            // detail's line.
            var det = details.FirstOrDefault(n => string.IsNullOrEmpty(n.LOC));
            if (det != null) throw new BusinessException(string.Format(C.R("InvCount_GenerateDetail_000002"), C.R("INVCOUNT_ID"), Order.INVCOUNT_ID, C.R("LINE_ID"), det.LINE_ID, C.R("LOC")));
        }

        /// <summary>
        /// 检查是否库位都有库区
        /// </summary>
        /// <param name="locs"></param>
        private void CheckHasEmptyZone(List<location> locs)
        {
            // Reports only the first location that has no zone.
            var loc = locs.FirstOrDefault(n => string.IsNullOrEmpty(n.ZONE_ID));
            if (loc != null) throw new BusinessException(string.Format(C.R("InvCount_GenerateDetail_000003"), C.R("LOC"), loc.LOC, C.R("ZONE_ID")));
        }

        /// <summary>
        /// 是否区域都有库房
        /// </summary>
        /// <param name="ads"></param>
        private void CheckHasEmptyArea(List<v_area_detail_distinct> ads)
        {
            // Reports only the first zone whose view row has no area.
            var area = ads.FirstOrDefault(n => string.IsNullOrEmpty(n.AREA_ID));
            if (area != null) throw new BusinessException(string.Format(C.R("InvCount_GenerateDetail_000003"), C.R("ZONE_ID"), area.ZONE_ID, C.R("AREA_ID")));
        }
    }
}
