using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Web;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy
{
    /// <summary>
    /// Builds condition strategies. IsAllocateQtyConditionOnly is read after creation to decide
    /// fallthrough.
    /// </summary>
    public class ConditionStrategyFactory : IConditionStrategyFactory
    {
        private IWmsWorkContext workContext;
        private CrudRepositoryBase repo;

        private AllocateInfo allocateInfo;

        public bool IsAllocateQtyConditionOnly { get; private set; }

        public ConditionStrategyFactory(IWmsWorkContext workContext, CrudRepositoryBase repo, AllocateInfo allocateInfo)
        {
            this.workContext = workContext;
            this.repo = repo;
            this.allocateInfo = allocateInfo;
        }
        /// <summary>
        /// Which condition strategies (allocated quantity, and, data provider, SKU pack, SKU replenishment) a component chains is chosen by settings the component does not hold; shown nowhere in the tree.
        /// </summary>
        public IConditionStrategy CreateStrategy(SCM.WMS7.Model.Models.condition_component component)
        {
            throw new System.NotSupportedException("ConditionStrategyFactory.CreateStrategy is not in this tree.");
        }
    }
}
