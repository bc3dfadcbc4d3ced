namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The business-date range a user chooses for quick search: the last week, month or quarter.
    /// </summary>
    public enum QuickSearchDateRange
    {
        Week,
        Month,
        Quarter
    }
}
