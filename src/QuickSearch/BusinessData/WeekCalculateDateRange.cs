namespace SCM.WMS7.Service.QuickSearch.BusinessData;

/// <summary>
/// Week range: 7 days.
/// </summary>
public class WeekCalculateDateRange:CalculateDateRangeBase
{
    protected override int Days => 7;
}
