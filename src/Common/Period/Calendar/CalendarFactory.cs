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
    }
}
