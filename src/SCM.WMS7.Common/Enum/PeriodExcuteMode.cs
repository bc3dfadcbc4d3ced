/*
 * Enum with one member, Before, whose underlying value is 0.
 */
namespace SCM.WMS7.Common.Enum
{
    public enum PeriodExcuteMode
    {
        Before,
    }
}
