/*
 * Names the tally order id types Lpn, which is zero, and Normal, which is one.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum TallyOrderIdType
    {
        Lpn,
        Normal,
    }
}
