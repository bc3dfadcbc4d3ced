/*
 * Fallback for schedule data with no usable day or week setting; it never matches, so IsExecute
 * returns false.
 */
using SCM.WMS7.Service.Common.Period.Calendar;
using SCM.WMS7.Service.Common.Period.GenerateData;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Period.Strategy
{
    public class StrategyNone : StrategyBase
    {
        public override bool IsMatch()
        {
            return false;
        }
    }
}
