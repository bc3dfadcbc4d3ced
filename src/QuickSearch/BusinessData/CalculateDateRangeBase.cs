/*
 * Turns a subclass's day count into a date relative to the current time: backward by default,
 * forward once IsForward is set to true.
 */
using System;

namespace SCM.WMS7.Service.QuickSearch.BusinessData;

public abstract class CalculateDateRangeBase : ICalculateDateRange
{
    private bool? isForward;
    public DateTime Date
    {
        get
        {
            var days = Days;
            if (!IsForward)
            {
                days *= -1;
            }

            // For example, Days 30 with IsForward false gives Now.AddDays(-30).
            return DateTime.Now.AddDays(days);
        }
    }

    protected abstract int Days { get; }

    public bool IsForward
    {
        get { return isForward ??= false; }
        set => isForward = value;
    }
}
