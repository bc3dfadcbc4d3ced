using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Period.GenerateData
{
    /// <summary>
    /// Holds the work context for building generate-data objects per period type.
    /// </summary>
    public class GenerateDataFactory
    {
        IWmsWorkContext unity;

        public GenerateDataFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The schedule data builder of the period's EXEC_PERIOD. No file lists the codes, so each is the builder's name
        /// (IntervalDays, Week, Month, Quarter); null for any other code.
        /// </summary>
        public IGenerateData Create(string execPeriod)
        {
            switch (execPeriod)
            {
                case "IntervalDays": return new GenerateDataIntervalDays(unity);
                case "Week": return new GenerateDataWeek(unity);
                case "Month": return new GenerateDataMonth(unity);
                case "Quarter": return new GenerateDataQuarter(unity);
                default: return null;
            }
        }
    }
}
