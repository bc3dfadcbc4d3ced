/*
 * Replenishment is 0, PickingTask 1 and Receive 2; Replenishment is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum PutawayBusinessType
    {
        Replenishment,
        PickingTask,
        Receive,
    }
}
