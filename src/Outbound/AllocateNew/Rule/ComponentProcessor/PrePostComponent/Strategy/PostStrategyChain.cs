/*
 * Chains post strategies. Process runs this link's DoProcess and then the next strategy set by
 * SetNext, and a null next ends the chain after this link.
 */
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy
{
    public abstract class PostStrategyChain:IPostStrategy
    {
        private IPostStrategy nextStrategy;
        protected abstract void DoProcess();
        public void SetNext(IPostStrategy nextStrategy)
        {
            this.nextStrategy = nextStrategy;
        }
        public void Process()
        {
            this.DoProcess();
            if (this.nextStrategy != null)
            {
                this.nextStrategy.Process();
            }
        }
    }
}
