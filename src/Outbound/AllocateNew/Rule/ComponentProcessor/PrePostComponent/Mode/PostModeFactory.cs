using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy;


namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Mode
{
    /// <summary>
    /// Keeps the work context for creating post modes.
    /// </summary>
    public class PostModeFactory : IPostModeFactory
    {
        private IWmsWorkContext workContext;

        public PostModeFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }
    }
}
