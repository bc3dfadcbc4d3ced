/*
 * Shared base for the allocation processors: the constructor keeps a customer inventory limit, and
 * CalcAllocateDatas gets the subclass's strategy, gives it that limit, then returns the strategy's
 * results keyed by order line. The skuId argument is not passed on to the strategy.
 */
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateInvLimit;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Strategy;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Outbound.Wave;

using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor
{
    public abstract class AllocateProcessorBase : IAllocateProcessor
    {
        protected IAllocateInvLimit invLimit;

        protected abstract IAllocateProcessStrategy GetStrategy();

        protected AllocateProcessorBase(CustomerInvLimit invLimit)
        {
            this.invLimit = invLimit;
        }

        public virtual Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> CalcAllocateDatas(string skuId, ProductDateInvData skuProductDateInv, List<WaveOrderDistributeInfo> data)
        {
            var strategy = GetStrategy();
            // The limit is set right before Calculator on every call, because the strategy reads
            // invLimit while it calculates.
            strategy.SetInvLimit(invLimit);
            return strategy.Calculator(skuProductDateInv, data);
        }
    }
}
