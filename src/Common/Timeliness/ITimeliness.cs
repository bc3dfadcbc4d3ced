/*
 * Turns a date range into an integer; a factory picks the calculation by type string.
 */
using System;

namespace SCM.WMS7.Service.Common.Timeliness
{
    public interface ITimeliness
    {
        int GetValue(DateTime startDate, DateTime endDate);
    }

    public interface ITimelinessFactory
    {
        ITimeliness Create(string timelinessCalculateType);
    }
}
