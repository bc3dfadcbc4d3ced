/*
 * Putawayed is 0, Loaded 1, Loading 2 and Complete 3; the numbers follow declaration order.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum PutawayTaskStatus
    {
        Putawayed,
        Loaded,
        Loading,
        Complete,
    }
}
