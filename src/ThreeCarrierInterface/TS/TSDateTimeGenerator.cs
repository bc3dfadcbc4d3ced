/*
 * Gives the local current time as year-month-day and 24-hour time, to the second.
 */
using System;

namespace SCM.WMS7.Service.ThreeCarrierInterface.TS
{
    public class TSDateTimeGenerator : ITSGenerator
    {
        public string Generate()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
