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

        /// <summary>
        /// The configured mode, the one the component's own settings drive (the component holds no column choosing
        /// another; the API and stored-procedure modes show no work in the tree).
        /// </summary>
        public IPostMode CreateMode(SCM.WMS7.Model.Models.pre_post_component component)
        {
            var mode = workContext.Resolve<ConfigurePostMode>();
            mode.Init(component);
            return mode;
        }
    }
}
