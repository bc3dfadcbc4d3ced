using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Period.Calendar
{
    /// <summary>
    /// Holds the work context for building calendar objects per period type.
    /// </summary>
    public class CalendarFactory
    {
        IWmsWorkContext unity;

        public CalendarFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The calendar of a period or query cycle code. No file lists the codes, so each is the calendar's name (Week, Month,
        /// Quarter, Year); any other code gives the NoneCalendar.
        /// </summary>
        public ICalendar Create(string period)
        {
            switch (period)
            {
                case "Week": return new CalendarWeek();
                case "Month": return new CalendarMonth();
                case "Quarter": return new CalendarQuarter();
                case "Year": return new CalendarYear();
                default: return new NoneCalendar();
            }
        }
    }
}
