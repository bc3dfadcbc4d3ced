using Quantum.Framework;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder
{
    public abstract class CreateWavePickTaskBasicStrategy
    {
        protected readonly IWmsWorkContext unity;

        protected CreateWavePickTaskBasicStrategy(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>The builder of the calculators that work out the pick tasks; each strategy supplies its own.</summary>
        protected abstract ICalculatorTaskInfoBuilder GetBuilder();
    }
}
