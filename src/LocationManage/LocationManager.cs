/*
 * Resolves warehouse locations between the physical slots and the virtual slots they map to, and
 * picks or inspects double-deep slots. When gray-box mode is off, the mapping methods pass the
 * location through unchanged or do nothing. When it is on, each mapping method first calls Init
 * with the pallet id and then queries or updates the gray-box manager, so results depend on the
 * pallet given. Aisle port lookups go through the location cache, and slot and pallet queries go
 * through the repository.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Filter;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CreateServiceLogic;
using SCM.WMS7.Service.Common.CreateServiceSQL;
using SCM.WMS7.Service.Common.GrayBoxMode.Loc;
using SCM.WMS7.Service.Common.SPCommon;
using SCM.WMS7.Service.Common.SPCommon.SPModel;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service.LocationManage
{
    public class LocationManager : ILocationManager
    {
        private IWmsWorkContext unity;

        /// <summary>
        /// Gray-box manager that owns the mode flag and the physical-to-virtual mapping for the
        /// pallet last passed to Init.
        /// </summary>
        private IGrayBoxModeLocManager grayBox;

        /// <summary>
        /// Cached location data used only to look up the aisle of a location.
        /// </summary>
        private CacheLocationData locData;

        /// <summary>
        /// Repository used for direct location and pallet queries.
        /// </summary>
        private CrudRepositoryBase repo;

        public LocationManager(IWmsWorkContext unity, IGrayBoxModeLocManager grayBox, CacheLocationData locData, CrudRepositoryBase repo)
        {
            this.unity = unity;
            this.grayBox = grayBox;
            this.locData = locData;
            this.repo = repo;
        }

        public void Initialize(string ownerId)
        {
            // Sets up the gray box for an owner with no pallet key, which decides IsGrayBoxMode
            // for the later calls.
            grayBox.Initialize(ownerId, null, null);
        }

        public bool IsGrayBoxMode => grayBox.IsGrayBoxMode;

        /// <summary>
        /// 判断是否物理库位映射的虚拟库位
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="locOther"></param>
        /// <returns></returns>
        public bool IsSameVirtualLoc(string lpnId, string loc, string locOther)
        {
            if (!IsGrayBoxMode)
            {
                return loc == locOther;
            }

            // Scopes the gray box to this pallet before both locations are resolved.
            Init(lpnId);

            // Each side falls back to its own code when it has no mapped virtual location. For
            // example, if both map to the same virtual location the result is true, and if neither
            // maps the raw codes are compared.
            return (grayBox.CalcPhysicsActualLoc(loc).SYSTEM_VIRTUAL_LOC ?? loc) == (grayBox.CalcPhysicsActualLoc(locOther).SYSTEM_VIRTUAL_LOC ?? locOther);
        }

        /// <summary>
        /// 获取物理对应的虚拟库位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        public string GetVirtualLoc(string lpnId, string loc)
        {
            if (!IsGrayBoxMode)
            {
                return loc;
            }

            Init(lpnId);

            return grayBox.CalcPhysicsActualLoc(loc).SYSTEM_VIRTUAL_LOC ?? loc;
        }

        /// <summary>
        /// 获取物理库位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="loc"></param>
        /// <returns></returns>
        public string GetPhysicsLoc(string lpnId, string loc)
        {
            // A blank location returns as given before the mode is checked, so the gray box is
            // never asked about it.
            if (string.IsNullOrEmpty(loc.GetRealString()))
            {
                return loc;
            }

            if (!IsGrayBoxMode)
            {
                return loc;
            }

            Init(lpnId);

            return grayBox.CalcPhysicsActualLoc(loc).PHYSICS_ACTUAL_LOC ?? loc;
        }

        /// <summary>
        /// 更新物理库位
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="loc"></param>
        public void UpdateLpnPhysicsLoc(string lpnId, string loc)
        {
            if (!IsGrayBoxMode)
            {
                return;
            }

            Init(lpnId);

            // Passes a null first argument, so the pallet set by Init identifies what is updated.
            grayBox.UpdatePhysicsActualLoc(null, loc);
        }

        /// <summary>
        /// 更新库存状态
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="stockStatus"></param>
        public void UpdateLpnStockStatus(string lpnId, LpnLocationNew stockStatus)
        {
            if (!IsGrayBoxMode)
            {
                return;
            }

            Init(lpnId);

            grayBox.UpdateLpnStockStatus(stockStatus);
        }

        /// <summary>
        /// 获取库位的上架通道口虚拟库位
        /// </summary>
        /// <param name="loc"></param>
        public string GetPutawayPortLoc(string loc)
        {
            // Returns null when the cache has no aisle for the location.
            return locData.GetPassage(loc)?.PUTAWAY_PORT_LOC;
        }

        /// <summary>
        /// 获取库位的下架通道口虚拟库位
        /// </summary>
        /// <param name="loc"></param>
        public string GetPutdownPortLoc(string loc)
        {
            return locData.GetPassage(loc)?.PUTDOWN_PORT_LOC;
        }

        /// <summary>
        /// 更新库位状态为OK
        /// </summary>
        /// <param name="loc"></param>
        public void UpdateLocToOK(string loc)
        {
            // Only the entity returned by GetByID is changed, and no save is issued in this
            // method. A location that is not found is ignored.
            var locInfo = repo.GetByID<location>(loc);

            if (locInfo != null)
            {
                locInfo.STATUS = LocationStatus.OK.Code();
            }
        }

        /// <summary>
        /// 获取建议的双深库位
        /// </summary>
        /// <param name="passage"></param>
        /// <param name="excludeLocGroup">排除库区</param>
        public string GetSuggestLpnDoubleLoc(decimal passage, string excludeLocGroup = null)
        {
            if (!IsGrayBoxMode)
            {
                return null;
            }

            var locQuery = repo
                .GetQueryableByQuery<location>(n => n.PASSAGE == passage && n.LOC_CATEGORY_SC == "Double");

            if (!string.IsNullOrEmpty(excludeLocGroup))
            {
                locQuery = locQuery.Where(n => n.LOC_GROUP != excludeLocGroup);
            }

            // Fetches only the fields the pairing check below needs, as one list.
            var dblLoc = locQuery.Select(n => new { n.LOC, n.IS_ACTIVE, n.STATUS, n.PASSAGE, n.LOC_GROUP, n.DOUBLE_EXTENSION_RECORD })
                .ToList();

            if (dblLoc.Count == 0)
            {
                return null;
            }

            var locIds = dblLoc.Select(n => n.LOC).ToList();

            // A slot counts as occupied when a pallet with stock above zero sits on it. The
            // location list becomes an IN filter on the query.
            var lpnQuery = repo.GetQueryableByQuery<lpn>(n => locIds.Contains(n.PALLET_POSITION) && n.INV_QTY > 0);

            var palletPosition = lpnQuery
                .Select(n => n.PALLET_POSITION)
                .ToList()
                .ToHashSet();

            // Groups are tried in ascending LOC_GROUP order, and the first group that qualifies
            // wins.
            foreach (var eachGroup in dblLoc.GroupBy(n => n.LOC_GROUP).OrderBy(n => n.Key))
            {
                // Only groups with exactly two double-deep slots in this aisle are treated as a
                // pair.
                if (eachGroup.Count() != 2)
                {
                    continue;
                }

                var lastLoc = eachGroup.FirstOrDefault(n => n.DOUBLE_EXTENSION_RECORD == "10");

                var firstLoc = eachGroup.FirstOrDefault(n => n.DOUBLE_EXTENSION_RECORD == "20");

                // Both slots must exist, be active ("Y") and have OK status, or the pair is
                // skipped.
                if (lastLoc == null || firstLoc == null ||
                    lastLoc.IS_ACTIVE != "Y" || lastLoc.STATUS != LocationStatus.OK.Code() ||
                    firstLoc.IS_ACTIVE != "Y" || firstLoc.STATUS != LocationStatus.OK.Code())
                {
                    continue;
                }

                // If both slots are empty, the "20" slot is returned. If the "20" slot is occupied
                // and the "10" slot is empty, the "10" slot is returned. For example, with group A
                // full and group B holding a pallet only on its "20" slot, B's "10" slot is
                // chosen. A pair whose "10" slot is occupied is skipped.
                if (!palletPosition.Contains(lastLoc.LOC) && !palletPosition.Contains(firstLoc.LOC))
                {
                    return firstLoc.LOC;
                }
                else if (!palletPosition.Contains(lastLoc.LOC) && palletPosition.Contains(firstLoc.LOC))
                {
                    return lastLoc.LOC;
                }
            }

            return null;
        }

        /// <summary>
        /// 获取双深库位组的外侧库位: the slot of the pair whose DOUBLE_EXTENSION_RECORD is "10"
        /// (the inner one is "20"), within the aisle when one is given.
        /// </summary>
        public location GetDoubleOutsideLoc(string locGroup, decimal? passage = null)
        {
            // A null passage drops the aisle filter, so the first match in any aisle is returned.
            return repo.GetQueryableByQuery<location>(n => n.LOC_GROUP == locGroup && n.LOC_CATEGORY_SC == "Double" && n.DOUBLE_EXTENSION_RECORD == "10"
                    && (passage == null || n.PASSAGE == passage))
                .FirstOrDefault();
        }

        /// <summary>
        /// 通过loc查询该loc中的lpn: the pallet on the slot that still holds stock, or null.
        /// </summary>
        public lpn GetLpnInv(string loc)
        {
            return repo.GetQueryableByQuery<lpn>(n => n.PALLET_POSITION == loc && n.INV_QTY > 0).FirstOrDefault();
        }

        /// <summary>
        /// 判断当前库位是是否已经有LPN了
        /// </summary>
        public bool HasLpnInv(string loc)
        {
            // True when at least one pallet with stock above zero sits on the location.
            return GetLpnInv(loc) != null;
        }

        private void Init(string lpnId)
        {
            if (!IsGrayBoxMode)
            {
                return;
            }

            // Re-initialises the gray box keyed only by the pallet id. Every mapping method calls
            // this before using the gray box.
            grayBox.Initialize(null, null, new SCM.WMS7.DTO.Other.InvKeyDTO(null, null, lpnId, null));
        }
    }
}
