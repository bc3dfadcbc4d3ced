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
    }
}
