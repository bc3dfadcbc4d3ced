/*
 * Five move types numbered 0 to 4; Pallet is 0 and WholeLpn is 4.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LpnDetailMoveType
    {
        Pallet,
        BYLAYER,
        ONLYUPCASE,
        PartLpnAndCase,
        WholeLpn,
    }
}
