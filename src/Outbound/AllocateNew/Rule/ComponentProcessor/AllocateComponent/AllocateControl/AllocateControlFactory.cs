using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl
{
    /// <summary>
    /// Holds only the work context here and has no other members.
    /// </summary>
    public class AllocateControlFactory : IAllocateControlFactory
    {
        private IWmsWorkContext workContext;

        public AllocateControlFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }       
    }
}
