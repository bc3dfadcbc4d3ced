/*
 * Twenty device task kinds numbered 0 to 19 by position: Move is 6 and Movement is 19, and
 * inserting a member shifts every later number.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum DeviceTaskType
    {
        CONVERYORREALICOUNT,
        SingleMove,
        Putaway,
        DoubleMove,
        MoveRestricted,
        IB_PA_HAND_NOPARENT,
        Move,
        VehicleMove,
        LpnCarShipping,
        LpnCaseMove,
        LpnDistributionLineNearby,
        LpnEmptyContainerReturnLoc,
        LpnInvFeederMove,
        MergePallet,
        CarGoOut,
        LPNPointToPointReceipt,
        OutBoundStockUp,
        GrayBoxLpnMove,
        StockupPicked,
        Movement,
    }
}
