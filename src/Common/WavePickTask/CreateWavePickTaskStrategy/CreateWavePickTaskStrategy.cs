using Quantum.Framework;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy
{
    #region 策略接口
    public class CreateWavePickTaskStrategy : CreateWavePickTaskBasicStrategy, ICreateWavePickTaskStrategy
    {
        public CreateWavePickTaskStrategy(IWmsWorkContext unity) : base(unity) { }

        /// <summary>
        /// Refused: how the standard strategy turns a wave's waiting list into pick tasks (the work of the
        /// basic strategy it derives from) is not shown in this tree.
        /// </summary>
        public void CreateWavePickTask()
        {
            throw new System.NotSupportedException("CreateWavePickTaskStrategy.CreateWavePickTask is not in this tree.");
        }

        /// <summary>
        /// The standard strategy keeps the base grouping and packing and only supplies the default
        /// task builder.
        /// </summary>
        protected override ICalculatorTaskInfoBuilder GetBuilder() { return new CalculatorPickTaskInfoBuilder(); }
    }
    public class CreateWavePickTaskStrategyFactory
    {
        public CreateWavePickTaskStrategyFactory() { }

        /// <summary>
        /// 创建波次拣货策略实例: the standard strategy, as CancelWavePickTaskStrategyFactory gives the default one.
        /// </summary>
        public static ICreateWavePickTaskStrategy CreateInstance(IWmsWorkContext unity)
        {
            return unity.Resolve<CreateWavePickTaskStrategy>();
        }
    }
    #endregion
}
