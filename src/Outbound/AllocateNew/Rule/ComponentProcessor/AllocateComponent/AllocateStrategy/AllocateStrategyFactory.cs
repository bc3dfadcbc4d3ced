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
        /// The pack strategy of the component's ALLOCATE_STRATEGY, set to its PACK_LEVEL and to the component's allocate
        /// control; the code is the class name: the tree shows no other code ("PackCode" -> PackCodeAllocateStrategy,
        /// "PackQty" -> PackQtyAllocateStrategy).
        /// </summary>
        public IAllocateStrategy CreateStrategy(allocate_component component)
        {
            PackLevelAllocateStrategyBase strategy;
            switch (component.ALLOCATE_STRATEGY?.ToLowerInvariant())
            {
                case "packcode": strategy = workContext.Resolve<PackCodeAllocateStrategy>(); break;
                case "packqty": strategy = workContext.Resolve<PackQtyAllocateStrategy>(); break;
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("分配组件[{0}]分配策略[{1}]不存在"), component.COMPONENT_ID, component.ALLOCATE_STRATEGY));
            }
            strategy.Init(component.PACK_LEVEL);
            strategy.SetControl(workContext.Resolve<AllocateControl.IAllocateControlFactory>().Create(component));
            return strategy;
        }
    }
}
