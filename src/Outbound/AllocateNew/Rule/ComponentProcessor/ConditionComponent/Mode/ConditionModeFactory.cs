using Quantum;
using Quantum.Framework;
using Quantum.Web;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode
{
    /// <summary>
    /// Factory for condition modes, resolved from the work context.
    /// </summary>
    public class ConditionModeFactory : IConditionModeFactory
    {
        private IWmsWorkContext workContext;

        public ConditionModeFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

        /// <summary>
        /// The configured mode, the one the component's own settings drive (the component holds no column choosing
        /// another; the API and stored-procedure modes show no work in the tree).
        /// </summary>
        public IConditionMode CreateMode(SCM.WMS7.Model.Models.condition_component component)
        {
            var mode = workContext.Resolve<ConfigureConditionMode>();
            mode.Init(component);
            return mode;
        }

    }
}
