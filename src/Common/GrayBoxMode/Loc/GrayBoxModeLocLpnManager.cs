/*
 * Tracks where an LPN physically sits while the owner's gray-box mode switch is on, keeping the
 * system's virtual location apart from the pallet's actual position. Initialize must run first: it
 * stores the owner and inventory key and registers the switch with the settings cache, and
 * IsGrayBoxMode reads that switch for the stored owner. CalcPhysicsActualLoc maps a location to
 * its zone's virtual location plus a physical one. UpdatePhysicsActualLoc and its cancel
 * counterpart move the LPN's PALLET_POSITION, and UpdateLpnStockStatus sets LPN_LOCATION. All of
 * them assign fields on the entity returned by the LPN repository without calling a save.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryBuilder;
using Quantum.FrameWorkCore.Utils;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Repository;


namespace SCM.WMS7.Service.Common.GrayBoxMode.Loc
{
    /// <summary>
    /// 灰箱模式Lpn库位管理
    /// </summary>
    public class GrayBoxModeLocLpnManager: IGrayBoxModeLocManager
    {
        private CacheSysSetting sysSetting;
        private CacheLocationData locationData;
        private ILpnRepository lpnRepository;


        public bool IsGrayBoxMode
        {
            get
            {
                // ownerId stays null until Initialize runs, so reading this earlier asks about a
                // null owner.
                return this.sysSetting.IsSettingSwitchOn(CacheSysSetting.GRAY_BOX_MODE_SWITCH, this.ownerId);
            }
        }

        public GrayBoxModeLocLpnManager(CacheSysSetting sysSetting, CacheLocationData locationData, ILpnRepository lpnRepository)
        {
            this.sysSetting = sysSetting;
            this.locationData = locationData;
            this.lpnRepository = lpnRepository;
        }

        #region 灰箱模式相关逻辑
        /// <summary>
        /// Set only by Initialize and read by every gray-box method below.
        /// </summary>
        private string ownerId;
        private InvKeyDTO invKey;
        /// <summary>
        /// 初始化信息
        /// </summary>
        /// <param name="invKey"></param>
        public void Initialize(string ownerId, string skuId,InvKeyDTO invKey)
        {
            this.invKey = invKey;
            this.ownerId = ownerId;
            // The switch is registered for this owner here so that the later IsSettingSwitchOn
            // call asks about a registered owner and key.
            this.sysSetting.Register(ownerId, CacheSysSetting.GRAY_BOX_MODE_SWITCH);
        }

        /// <summary>
        /// 计算实际物理库位
        /// </summary>
        /// <param name="loc"></param>
        /// <returns></returns>
        public GrayBoxModeLoc CalcPhysicsActualLoc(string loc)
        {
            // By default the location is returned as the system location with no physical
            // location. That default is what callers get when gray-box mode is off, there is no
            // LPN, or the zone has no virtual location.
            var result = new GrayBoxModeLoc { SYSTEM_VIRTUAL_LOC = loc };
            if (invKey != null && !string.IsNullOrEmpty(invKey.LPN_ID.GetRealString()) && this.IsGrayBoxMode)
            {
                var lpn = this.lpnRepository.GetByID(invKey.LPN_ID);
                if (lpn != null)
                {
                    // GetZone reads the zone of the location registered just above, so both
                    // Register calls must come first.
                    locationData.Register(loc);
                    locationData.RegisterZone(loc);
                    var zone = locationData.GetZone();
                    if (!string.IsNullOrEmpty(zone?.VIRTUAL_LOC))
                    {
                        result.SYSTEM_VIRTUAL_LOC = zone.VIRTUAL_LOC;
                        // The pallet position counts as physical only when the LPN has one and loc
                        // is the zone's virtual location itself. For example, a zone with virtual
                        // V01 and PALLET_POSITION P07 gives (V01, P07) for loc V01 but (V01, A03)
                        // for loc A03.
                        if (!string.IsNullOrEmpty(lpn.PALLET_POSITION) && zone.VIRTUAL_LOC == loc)
                        {
                            result.PHYSICS_ACTUAL_LOC = lpn.PALLET_POSITION;
                        }
                        else
                        {
                            result.PHYSICS_ACTUAL_LOC = loc;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// When true, UpdatePhysicsActualLoc, and through it CancelUpdatePhysicsActualLoc, return
        /// without changes.
        /// </summary>
        public bool IsProhibitUpdateActualLoc { get; set; }

        /// <summary>
        /// 更新实际物理库位
        /// </summary>
        /// <param name="fromPhysicsActualLoc">变换前的实际物理库位</param>
        /// <param name="toPhysicsActualLoc">变换后的实际物理库位</param>
        public void UpdatePhysicsActualLoc(string fromPhysicsActualLoc, string toPhysicsActualLoc)
        {
            if (this.IsProhibitUpdateActualLoc) { return; }

            if (!string.IsNullOrEmpty(this.invKey?.LPN_ID.GetRealString()) && this.IsGrayBoxMode)
            {
                var lpn = this.lpnRepository.GetByID(invKey.LPN_ID);
                // A null fromPhysicsActualLoc moves the LPN unconditionally. Otherwise the LPN
                // moves only if it still sits at from, so a move based on an outdated position is
                // ignored.
                if (lpn != null && (fromPhysicsActualLoc == null || lpn.PALLET_POSITION == fromPhysicsActualLoc))
                {
                    lpn.PALLET_POSITION = toPhysicsActualLoc;
                }
            }
        }

        /// <summary>
        /// 取消更新实际物理库位
        /// </summary>
        /// <param name="fromPhysicsActualLoc">取消变换前的实际物理库位（当前的库位）</param>
        /// <param name="toPhysicsActualLoc">变换后的实际物理库位（取消后的实际物理库位）</param>
        public void CancelUpdatePhysicsActualLoc(string fromPhysicsActualLoc, string toPhysicsActualLoc)
        {
            // Swapping the arguments moves the LPN from its current position back to the earlier
            // one, under the same guards.
            this.UpdatePhysicsActualLoc(toPhysicsActualLoc, fromPhysicsActualLoc);
        }

        /// <summary>
        /// 更新lpn的库存状态
        /// </summary>
        /// <param name="stockStatus"></param>
        public void UpdateLpnStockStatus(LpnLocationNew stockStatus)
        {
            // invKey?.LPN_ID.CheckIsNull() is null for a null invKey, its negation stays null, and
            // null == true is false. The test passes only for a non-null key whose CheckIsNull is
            // false.
            if (!this.invKey?.LPN_ID.CheckIsNull() == true && this.IsGrayBoxMode)
            {
                var lpn = lpnRepository.GetByID(invKey.LPN_ID);
                if(lpn==null) return;
                    // Leaves the entity untouched when the status code already matches.
                    if(lpn.LPN_LOCATION == stockStatus.OrdinalCode()) return;
                lpn.LPN_LOCATION = stockStatus.OrdinalCode();
            }
        }
        #endregion
    }
}
