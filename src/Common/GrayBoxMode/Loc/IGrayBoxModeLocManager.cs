/*
 * Initialize takes an owner, SKU and inventory key. The other members map a location to a
 * GrayBoxModeLoc, update or cancel an update between two physical actual locations, update LPN
 * stock status, and expose two flags.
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
