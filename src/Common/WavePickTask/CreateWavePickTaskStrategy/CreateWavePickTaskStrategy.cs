using Quantum.Framework;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy
{
    #region 策略接口
    public class CreateWavePickTaskStrategy : CreateWavePickTaskBasicStrategy
    {
        public CreateWavePickTaskStrategy(IWmsWorkContext unity) : base(unity) { }

        /// <summary>
        /// The standard strategy keeps the base grouping and packing and only supplies the default
        /// task builder.
        /// </summary>
        protected override ICalculatorTaskInfoBuilder GetBuilder() { return new CalculatorPickTaskInfoBuilder(); }
    }
    public class CreateWavePickTaskStrategyFactory
    {
        public CreateWavePickTaskStrategyFactory() { }
    }
    #endregion
}
