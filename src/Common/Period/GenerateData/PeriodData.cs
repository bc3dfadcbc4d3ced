using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.Common.Enum;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Period.GenerateData
{
    /// <summary>
    /// Schedule data handed to the scheduler. The null fields mean the period type does not use
    /// them.
    /// </summary>
    public class PeriodData
    {

        /// <summary>
        /// 週期模式 (自然/滾動)
        /// </summary>
        public string ExecPeriod { get; set; }

        /// <summary>
        /// 刻度時間
        /// </summary>
        public DateTime ExecTime { get; set; }

        /// <summary>
        /// 上次產報表的時間
        /// </summary>
        public DateTime? LastExecDate { get; set; }

        /// <summary>
        /// 是否是正推 (true: 正推, false: 倒推)
        /// </summary>
        public bool IsForward { get; set; }

        /// <summary>
        /// 天數
        /// </summary>
        public int? DayNumber { get; set; }

        /// <summary>
        /// 周數
        /// </summary>
        public int? WeekNumber { get; set; }

        /// <summary>
        /// 星期幾
        /// </summary>
        public string DaysOfWeek { get; set; }
    }
}
