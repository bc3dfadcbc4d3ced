/*
 * Matches a clock time against daily time ranges given as "HH:mm-HH:mm" strings and returns the
 * text of the range that holds it. The constructor parses each string into a start and end on the
 * current date, moving the end to the next day when it is earlier than the start. Calc puts the
 * given time on today's date, moves it to tomorrow when it falls in the morning tail of a range
 * crossing midnight, and picks the first range that contains it. With no ranges, Calc returns
 * DateTimeExtensions' all-day result instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 订单计算提前/延后时间类
    /// </summary>
    public class CalcTimePeriod
    {
        private List<TimePeriod> periods;

        /// <summary>
        /// 是否全天
        /// <remarks>
        /// 当外层传的是0:00-0:00时，定义为全天
        /// </remarks>
        /// </summary>
        public bool IsAllDayPeriod
        {
            get
            {
                // True only when the list passed in was empty; a "0:00-0:00" entry is parsed like
                // any other and becomes a zero-length range.
                return (periods.Count == 0);
            }
        }

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="timePeriods">时间区间</param>
        public CalcTimePeriod(List<string> timePeriods)
        {
            Init(timePeriods);
        }
        #endregion

        #region 初始化时间区间
        /// <summary>
        /// 初始化时间区间
        /// </summary>
        /// <param name="timePeriods">时间区间</param>
        private void Init(List<string> timePeriods)
        {
            periods = new List<TimePeriod>();
            foreach (var item in timePeriods)
            {
                // Each entry needs a '-' with a time on each side; otherwise arr[1] throws.
                var arr = item.Split('-');
                var startSpan = GetMinuteSpan(arr[0]);
                var endSpan = GetMinuteSpan(arr[1]);
                var startDate = DateTime.Now.Date;
                var endDate = startDate;
                // "17:00-15:00" gives today 17:00 to tomorrow 15:00; equal times give a
                // zero-length range that never matches.
                if (endSpan < startSpan)
                {
                    endDate = endDate.AddDays(1);
                }
                var period = new TimePeriod()
                {
                    Period = item,
                    StartDate = startDate + startSpan,
                    EndDate = endDate + endSpan
                };
                periods.Add(period);
            }
        }
        #endregion

        #region 获取分钟
        /// <summary>
        /// 获取分钟
        /// </summary>
        /// <param name="minute">格式为HH:mm</param>
        /// <returns>格式为HH:mm的TimeSpan</returns>
        private TimeSpan GetMinuteSpan(string minute)
        {
            // Only hours and minutes are read, so "10:30:45" becomes 10:30. A string without ':'
            // makes min[1] throw, and non-numeric parts make Convert.ToInt32 throw.
            var min = minute.Split(':');
            var hour = min[0];
            var m = min[1];
            var span = new TimeSpan(Convert.ToInt32(hour), Convert.ToInt32(m), 0);
            return span;
        }
        #endregion

        #region 3.8.8 体验优化-订单录入日期修改bug
        /// <summary>
        /// 计算时间区间
        /// </summary>
        /// <param name="timeFrame">当前时间(HH:mm:ss)</param>
        /// <returns></returns>
        /// <remarks>支持跨天的时间区间，如17:00-15:00(1:00 在区间内)</remarks>
        public string Calc(string timeFrame)
        {
            if (this.IsAllDayPeriod) return DateTimeExtensions.GetAllDayMinutePeriod(DateTime.Now);

            TimePeriod period_outside_day;
            TimePeriod period_inside_day;

            var now = DateTime.Now;
            // The time is placed on today's date with its seconds dropped.
            var currentDate = now.Date + GetMinuteSpan(timeFrame);

            #region 注释说明

            //查找是否有跨天的时间区间(如17:00-15:00)，
            //如果有， 检查传过来的时间是否在当天的凌晨(00:00:00) 和 该区间的结束时间之间
            //          如果属于该区间， 传过来的时间 +1天

            #endregion 注释说明

            period_outside_day = periods.FirstOrDefault(n => n.EndDate.Date > n.StartDate.Date);

            if (period_outside_day != null)
            {
                DateTime begin_time_day = new DateTime(DateTime.Now.Date.Year, DateTime.Now.Date.Month, DateTime.Now.Date.Day, 00, 00, 00);
                // Only the first range crossing midnight is checked; its end time is put on today,
                // so the window runs from today 00:00 up to that time.
                DateTime end_time_day = new DateTime(DateTime.Now.Date.Year, DateTime.Now.Date.Month, DateTime.Now.Date.Day, period_outside_day.EndDate.Hour, period_outside_day.EndDate.Minute, period_outside_day.EndDate.Second);

                if ((currentDate >= begin_time_day) && (currentDate < end_time_day))
                {
                    // With "17:00-15:00" and "01:00:00", today 01:00 is before today 15:00, so it
                    // becomes tomorrow 01:00, inside today 17:00 to tomorrow 15:00.
                    currentDate = currentDate.AddDays(1);
                }
            }

            // Start is inclusive and end exclusive; with overlapping ranges the first one in input
            // order wins.
            period_inside_day = periods.FirstOrDefault(n => n.StartDate <= currentDate && n.EndDate > currentDate);
            
            if (period_inside_day == null)
            {
                // When no range contains the time, the result is null, not an empty string.
                return null;
            }
            return period_inside_day.Period;
        }

        /// <summary>
        /// 时间区间
        /// </summary>
        public class TimePeriod
        {
            /// <summary>
            /// 源始区间
            /// </summary>
            public string Period { get; set; }

            /// <summary>
            /// 开始时间
            /// </summary>
            public DateTime StartDate { get; set; }

            /// <summary>
            /// 结束时间
            /// </summary>
            public DateTime EndDate { get; set; }
        }
        #endregion 3.8.8 体验优化-订单录入日期修改bug
    }
}
