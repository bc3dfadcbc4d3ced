/*
 * Supplies 90 days, so Date defaults to ninety days before now.
 */
namespace SCM.WMS7.Service.QuickSearch.BusinessData;

public class QuarterCalculateDateRange:CalculateDateRangeBase
{
    protected override int Days => 90;
}
