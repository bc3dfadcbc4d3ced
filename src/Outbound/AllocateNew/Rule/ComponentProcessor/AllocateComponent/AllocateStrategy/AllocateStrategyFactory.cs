using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateStrategy
{
    /// <summary>
    /// 分配策略生成工厂
    /// </summary>
    public class AllocateStrategyFactory : IAllocateStrategyFactory
    {
        private Quantum.Framework.IWmsWorkContext workContext;

        /// <summary>
        /// Holds only the work context; no strategy is created in what is shown here.
        /// </summary>
        public AllocateStrategyFactory(Quantum.Framework.IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }
        /// <summary>
        /// Which pack strategy (by pack code or by pack quantity) and pack level a component takes is held by settings the component does not carry; shown nowhere in the tree.
        /// </summary>
        public IAllocateStrategy CreateStrategy(allocate_component component)
        {
            throw new System.NotSupportedException("AllocateStrategyFactory.CreateStrategy is not in this tree.");
        }
    }
}
