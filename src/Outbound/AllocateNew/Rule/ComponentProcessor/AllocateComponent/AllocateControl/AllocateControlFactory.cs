using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl
{
    /// <summary>
    /// Makes the allocate control of a component: the tolerance control when the component sets
    /// an allocate difference quantity, otherwise the exact control.
    /// </summary>
    public class AllocateControlFactory : IAllocateControlFactory
    {
        private IWmsWorkContext workContext;

        public AllocateControlFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }       

        public IAllocateControl Create(allocate_component component)
        {
            AllocateControlBase control = component.ALLOCATE_DIFF_QTY.HasValue
                ? workContext.Resolve<OffsetQtyAllocateControl>()
                : workContext.Resolve<NormalAllocateControl>();
            control.Init(component);
            return control;
        }
    }
}
