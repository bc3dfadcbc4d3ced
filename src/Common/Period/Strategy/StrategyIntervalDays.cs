/*
 * Matches on the first run, when no LastExecDate is recorded, and afterwards exactly DayNumber
 * days after the last run.
 */
using SCM.WMS7.Service.Common.Period.Calendar;
using SCM.WMS7.Service.Common.Period.GenerateData;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Period.Strategy
{
    public class StrategyIntervalDays : StrategyBase
    {
        public override bool IsMatch()
        {
            if (!data.LastExecDate.HasValue)
            {
                return true;
            }
            // With DayNumber 3 and a last run on a Monday, only Thursday matches.
            var runDate = data.LastExecDate.Value.AddDays(data.DayNumber.Value);
            return runDate == DateTime.Now.Date;
        }
    }
}
