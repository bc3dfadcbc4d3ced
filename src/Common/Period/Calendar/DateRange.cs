/*
 * Start and end of a period. Some ranges end at midnight of the last day, others at its last
 * millisecond.
 */
using Panda.DynamicWebApi;
using Quantum.Framework;
using SCM.WMS7.Common.Enum;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Period.Calendar
{
    public class DateRange
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }
    }
}
