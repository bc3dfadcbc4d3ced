/*
 * Runs the post-processing configured on a component: Process asks the strategy factory for a
 * chain built from the component set by Init and runs it, so Init must be called before Process.
 */
using Quantum.Framework;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy;


namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Mode
{
    public class ConfigurePostMode : PostModeBase
    {
        private IPostStrategyFactory strategyFactory;

        public ConfigurePostMode(IPostStrategyFactory strategyFactory)
        {
            this.strategyFactory = strategyFactory;
        }

        public override void Process()
        {
            var chain = strategyFactory.CreateStrategy(this.Component);
            chain.Process();
        }
    }
}
