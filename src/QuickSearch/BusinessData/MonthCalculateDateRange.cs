/*
 * Supplies 30 days, so Date defaults to thirty days before now.
 */
namespace SCM.WMS7.Service.QuickSearch.BusinessData;

public class MonthCalculateDateRange:CalculateDateRangeBase
{
    protected override int Days => 30;
}
