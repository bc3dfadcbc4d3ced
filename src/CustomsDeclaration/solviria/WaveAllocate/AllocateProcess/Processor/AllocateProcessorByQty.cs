/*
 * Processor for the quantity strategy: the base stores the customer limit, and its
 * CalcAllocateDatas calls the strategy injected here.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateInvLimit;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Strategy;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor
{
    /// <summary>
    /// 策略類別：依照貨量進行分配
    /// </summary>
    public class AllocateProcessorByQty : AllocateProcessorBase
    {
        private IAllocateProcessStrategy strategy;

        public AllocateProcessorByQty(CustomerInvLimit invLimit, AllocateProcessStrategyByQty strategy)
            : base(invLimit)
        {
            this.strategy = strategy;
        }

        /// <summary>
        /// Hands back the injected strategy; the base sets the limit on it before each calculation.
        /// </summary>
        protected override IAllocateProcessStrategy GetStrategy()
        {
            return strategy;
        }
    }
}
