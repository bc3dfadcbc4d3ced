/*
 * Five types numbered 0 to 4; Replenishment is 0 and 指定库位 is 4.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum PtType
    {
        Replenishment,
        Basic,
        PutawayMode,
        RECEIPT,
        指定库位,
    }
}
