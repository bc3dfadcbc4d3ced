/*
 * Carries one schedule setting: EXEC_PERIOD and EXEC_TIME as strings, a DAYS count, a days-of-week
 * string, and parallel month and quarter groups. Each group has a countdown, a day of week, a
 * mode, a time number and a time unit.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PeriodSettingEditDTO
    {
        public string EXEC_PERIOD { get; set; }
        public string EXEC_TIME { get; set; }
        public string PERIOD_SETTING_ID { get; set; }
        /// <summary>
        /// The int counts read 0 when unset, while LAST_EXE_DATE is nullable and stays null.
        /// </summary>
        public int DAYS { get; set; }
        public string DAYS_OF_WEEK { get; set; }
        public DateTime? LAST_EXE_DATE { get; set; }
        public int MONTH_COUNTDOWN_DAYS { get; set; }
        public string MONTH_EXEC_DAYOFWEEK { get; set; }
        public string MONTH_EXEC_MODE { get; set; }
        public int MONTH_EXEC_TIMENUMBER { get; set; }
        public string MONTH_EXEC_TIMEUNIT { get; set; }
        public int QUARTER_COUNTDOWN_DAYS { get; set; }
        public string QUARTER_EXEC_DAYOFWEEK { get; set; }
        public string QUARTER_EXEC_MODE { get; set; }
        public int QUARTER_EXEC_TIMENUMBER { get; set; }
        public string QUARTER_EXEC_TIMEUNIT { get; set; }
    }
}
