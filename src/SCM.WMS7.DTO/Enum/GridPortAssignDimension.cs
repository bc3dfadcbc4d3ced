/*
 * Eleven dimensions numbered 0 to 10; Order is 0 but ORDER is 10, and case-sensitive Enum.Parse
 * keeps them apart.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum GridPortAssignDimension
    {
        Order,
        Customer,
        Wave,
        BY_CUSTOMER,
        BY_LINE,
        BY_LOGISTICS,
        BY_TAG,
        WaveTaskArea,
        WAVE_TASK_AREA,
        WAVE,
        ORDER,
    }
}
