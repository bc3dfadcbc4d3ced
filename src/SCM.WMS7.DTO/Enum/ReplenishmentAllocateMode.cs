/*
 * Five modes numbered 0 to 4; REP_ALLOCATE_ORD_REQ is 0 and the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ReplenishmentAllocateMode
    {
        REP_ALLOCATE_ORD_REQ,
        RESTRICTIVE_ALLOCATE,
        AllocateExcessInvs,
        AllocateForeRep,
        CommonAllocateMode,
    }
}
