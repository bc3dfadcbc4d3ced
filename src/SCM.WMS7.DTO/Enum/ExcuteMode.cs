/*
 * Seventeen modes numbered 0 to 16 by position: Allocate 0, AUTO 6, MANUAL 7, Strict 16.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ExcuteMode
    {
        Allocate,
        Precautious,
        Wave,
        Pick,
        WaveExcute,
        ValueBuilder,
        AUTO,
        MANUAL,
        Process,
        按照波次,
        预配模式,
        加工模式,
        拣货模式,
        Prepare,
        Invalid,
        Stockup,
        Strict,
    }
}
