/*
 * Maps a clock time to the configured time window that contains it. The constructor parses each
 * HH:mm-HH:mm string into a start and an end DateTime on the current date, pushing the end to the
 * next day when it is earlier than the start. Calc then returns the first window covering the
 * given time, or the all-day period when no windows are configured.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.Framework.Domain.Services;
using SCM.Contract.Common;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Common.Mobile;
using SCM.WMS7.DTO.Data;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.WebWork;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.DataAccess.Dao.SQL;
using SCM.WMS7.Model.Models;
using SCM.WMS7.RKServices;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Mobile.Out;
using SCM.WMS7.Service.WebWork;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime;

namespace SCM.WMS7.Service.Common
{
    public class CalcTimePeriod
    {
        private List<TimePeriod> periods;
        public bool IsAllDayPeriod => periods.Count == 0;

        public CalcTimePeriod(List<string> timePeriods)
        {
            Init(timePeriods);
        }

        /// <summary>
        /// Windows are anchored to the date at construction: for example, 22:00-06:00 built today
        /// becomes today 22:00 to tomorrow 06:00, and equal start and end give an empty window that
        /// never matches.
        /// </summary>
        private void Init(List<string> timePeriods)
        {
            periods = new List<TimePeriod>();
            foreach (var timePeriod in timePeriods)
            {
                var minutes = timePeriod.Split('-');
                var startDate = GetMinuteSpan(minutes[0]);
                var endDate = GetMinuteSpan(minutes[1]);
                var currentDate = DateTime.Now.Date;
                var nextDate = currentDate;
                if (endDate < startDate)
                {
                    nextDate = nextDate.AddDays(1);
                }

                periods.Add(new TimePeriod
                {
                    Period = timePeriod,
                    StartDate = currentDate + startDate,
                    EndDate = nextDate + endDate,
                });
            }
        }

        /// <summary>
        /// Parses hours and minutes from an H:mm string, so 8:30 gives 08:30:00; input without a
        /// colon or with non-numeric parts throws.
        /// </summary>
        private TimeSpan GetMinuteSpan(string minute)
        {
            var minutes = minute.Split(':');
            var hour = minutes[0];
            var min = minutes[1];
            return new TimeSpan(Convert.ToInt32(hour), Convert.ToInt32(min), 0);
        }

        public string Calc(string timeFrame)
        {
            if (IsAllDayPeriod) return DateTimeExtensions.GetAllDayMinutePeriod(DateTime.Now);
            var hourPeriod = GetMinuteSpan(timeFrame);
            var currentDate = DateTime.Now.Date + hourPeriod;
            //判断有没有隔天的特殊情况
            var crossTime = periods.FirstOrDefault(n=>n.EndDate.Date > n.StartDate.Date);
            // Only the first overnight window is checked: a time between midnight and that
            // window's end is moved to tomorrow so it can fall inside it, so with 22:00-06:00 the
            // time 03:00 becomes tomorrow 03:00 and matches.
            if (crossTime!=null)
            {
                var cross1 = new DateTime(DateTime.Now.Date.Year, DateTime.Now.Date.Month, DateTime.Now.Date.Day, 0, 0, 0);
                var cross2 = new DateTime(DateTime.Now.Date.Year, DateTime.Now.Date.Month, DateTime.Now.Date.Day, crossTime.EndDate.Hour, crossTime.EndDate.Minute, crossTime.EndDate.Second);
                if (currentDate >= cross1 && currentDate < cross2)
                {
                    currentDate = currentDate.AddDays(1);
                }
            }
            // Start is inclusive and end exclusive, so with 08:00-12:00 the time 12:00 is not
            // matched and Calc returns null.
            var timePeriod = periods.FirstOrDefault(n=>n.StartDate <= currentDate && n.EndDate > currentDate);
            if (timePeriod == null) return null;
            return timePeriod.Period;
        }
        public class TimePeriod
        {
            public string Period { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
        }
    }
}
