namespace SCM.WMS7.Common.Enum
{
    /// <summary>The unit a period's execution time is counted in (stored as its ordinal code).</summary>
    public enum PeriodTimeUnit
    {
        Day,
        Week,
    }
}
