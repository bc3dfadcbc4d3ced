using SCM.WMS7.Service.Common.Period.Calendar;
using SCM.WMS7.Service.Common.Period.GenerateData;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Period.Strategy
{
    public partial class StrategyFactory
    {
        private IWmsWorkContext unity;

        public StrategyFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The strategy receives its data and calendar here, so IsMatch must only be called on an
        /// instance made by Create.
        /// </summary>
        public StrategyBase Create(PeriodData data)
        {
            var strategy = GetStrategy(data);
            strategy.SetPeriodData(data);
            strategy.SetPeriodCalendar(GetPeriodCalendar(data.ExecPeriod));
            return strategy;
        }
    }
}
