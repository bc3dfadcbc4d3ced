/*
 * Processor for the lot-limit strategy: it passes the customer limit to the base and returns the
 * injected strategy, so the base's CalcAllocateDatas runs that strategy with the limit.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateInvLimit;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Strategy;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor
{
    /// <summary>
    /// 策略類別：依照批號限制進行分配
    /// </summary>
    public class AllocateProcessorByLotLimit : AllocateProcessorBase
    {
        private IAllocateProcessStrategy strategy;

        public AllocateProcessorByLotLimit(CustomerInvLimit invLimit, AllocateProcessStrategyByLotLimit strategy)
            : base(invLimit)
        {
            this.strategy = strategy;
        }

        /// <summary>
        /// The same injected instance is returned each time; its per-run state is cleared by its
        /// own Calculator.
        /// </summary>
        protected override IAllocateProcessStrategy GetStrategy()
        {
            return strategy;
        }
    }
}
