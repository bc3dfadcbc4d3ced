/*
 * Counts the calendar days from start to end, with both ends included, that are not rest days.
 * Rest days come from the configured holiday list for this year and last year. When that list is
 * empty, Saturdays and Sundays are the rest days instead.
 */
using SCM.WMS7.Proxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.Configration.DTO.Query;

namespace SCM.WMS7.Service.Common.Timeliness
{
    /// <summary>
    /// 时效计算方式，按工作日计算
    /// </summary>
    public class TimelinessWorkday: ITimeliness
    {
        /// <summary>
        /// Cached on first use, so the holiday list is fetched once per calculator instance.
        /// </summary>
        HashSet<string> _holidays = null;
        public int GetValue(DateTime startDate, DateTime endDate)
        {
            HashSet<string> holidays = GetHolidays();
            
            if(holidays.Count > 0)
                //计算工作日
                return GetWorkDays(startDate, endDate, holidays);
          else
                //无配置时按照周一至周五计算
                return GetWeekDays(startDate, endDate);
        }

        /// <summary>
        /// Only listed dates are excluded, so weekends count unless they are listed. Time of day
        /// takes part too: from day 1 at 10:00 to day 2 at 09:00, day 1 is counted and day 2 is
        /// not, which gives 1.
        /// </summary>
        private int GetWorkDays(DateTime startDate, DateTime endDate, HashSet<string> holidays)
        {
            int totalDays = 0;
            //开始计算
            while (startDate <= endDate)
            {
                //如果不是节假日，则进入计算
                if (!holidays.Contains(startDate.ToString("yyyy-MM-dd")))
                {
                    totalDays += 1; // 工作日加1
                }
                // 日期加1天
                startDate = startDate.AddDays(1);
            }
            return totalDays;
        }
        private int GetWeekDays(DateTime startDate, DateTime endDate)
        {
            int totalDays = 0;
            //开始计算
            while (startDate <= endDate)
            {
                //如果不是周末，则进入计算
                if ((startDate.DayOfWeek != DayOfWeek.Saturday
                     && startDate.DayOfWeek != DayOfWeek.Sunday))
                {
                    totalDays += 1; // 工作日加1
                }
                // 日期加1天
                startDate = startDate.AddDays(1);
            }
            return totalDays;
        }
        private HashSet<string> GetHolidays()
        {
            if (_holidays == null)
            {
                List<string> years = new List<string>();
                years.Add(DateTime.Now.Year.ToString());
                years.Add(DateTime.Now.AddYears(-1).Year.ToString());
                List<string> temp = years;
                var workdayType = HolidayType.Workday.OrdinalCode();
                // Dates whose type is Workday are dropped, so only rest-day dates remain, and each
                // is compared as a yyyy-MM-dd string.
                _holidays = SCMConfigrationClinet.GetInstance().GetHolidayByYears(temp).Where(x => { return x.HolidayType != workdayType; }).Select(x => { return x.HolidayDate; }).ToHashSet();
            }
            return _holidays;
        }
    }
}
