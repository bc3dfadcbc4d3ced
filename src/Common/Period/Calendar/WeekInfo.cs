/*
 * Week index within the current period. DayOfWeek is read from the clock on each access, from 0
 * for Sunday to 6 for Saturday.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.Common.Enum;
using System;

namespace SCM.WMS7.Service.Common.Period.Calendar
{
    public class WeekInfo
    {
        /// <summary>
        /// 周数
        /// </summary>
        public int WeekNumber { get; set; }

        /// <summary>
        /// 星期
        /// </summary>
        public int DayOfWeek => (int)DateTime.Now.DayOfWeek;

    }
}
