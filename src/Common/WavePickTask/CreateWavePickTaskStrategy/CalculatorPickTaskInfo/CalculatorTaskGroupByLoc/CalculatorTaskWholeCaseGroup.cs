/*
 * Groups UpOneStoreyLoc details into one task per location and keeps each detail whole, since this
 * class does not override the base's no-split rule.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroupByLoc
{
    public class CalculatorTaskWholeCaseGroup : CalculatorTaskGroupAbstrator
    {
        public CalculatorTaskWholeCaseGroup(IWmsWorkContext unity) : base(unity) { }

        protected override bool IsCurrentGroup(WavePickTaskInfo detail)
        {
            return detail.Mode == WavePickTaskMode.UpOneStoreyLoc;
        }
    }
}
