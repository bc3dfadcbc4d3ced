using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Idempotent
{
    /// <summary>
    /// 幂等工厂
    /// </summary>
    public partial class IdempotentFactory : IIdempotentFactory
    {
        /// <summary>
        /// Work context kept for creating idempotency instances.
        /// </summary>
        IWmsWorkContext workWork;
        public IdempotentFactory(IWmsWorkContext workWork)
        {
            this.workWork = workWork;
        }

    }
}
