/*
 * Initialize takes an owner, a skuId and an inventory key. IsGrayBoxMode is read-only, while
 * IsProhibitUpdateActualLoc can be set. CalcPhysicsActualLoc maps a location string to a
 * GrayBoxModeLoc; the update, cancel-update and stock-status methods return nothing.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.GrayBoxMode.Loc
{
    public interface IGrayBoxModeLocManager
    {
        bool IsGrayBoxMode { get; }
        bool IsProhibitUpdateActualLoc { get; set; }
        void Initialize(string ownerId, string skuId, InvKeyDTO invKey);
        GrayBoxModeLoc CalcPhysicsActualLoc(string loc);
        void UpdatePhysicsActualLoc(string fromPhysicsActualLoc, string toPhysicsActualLoc);
        void CancelUpdatePhysicsActualLoc(string fromPhysicsActualLoc, string toPhysicsActualLoc);

        void UpdateLpnStockStatus(LpnLocationNew stockStatus);

    }
}
