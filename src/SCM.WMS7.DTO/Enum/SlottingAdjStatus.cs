/*
 * Names slotting adjustment statuses from New through Close and PutawayComplete, numbered from
 * zero upward.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SlottingAdjStatus
    {
        New,
        Started,
        Done,
        Close,
        PutawayComplete,
    }
}
