namespace SCM.WMS7.Common.Enum
{
    public static class PeriodTimeUnit
    {
    }
}
