using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound.LoadOrder.DetailBuilder
{
    /// <summary>
    /// 装车明细构建工厂
    /// </summary>
    public class DetailBuilderFactory : IDetailBuilderFactory
    {
        /// <summary>
        /// 容器
        /// </summary>
        private IWmsWorkContext workContext;
        public DetailBuilderFactory(
            IWmsWorkContext workContext
            )
        {
            this.workContext = workContext;
        }

        public T Create<T>() where T : IDetailBuilder
        {
            // Each builder type comes from the container, so T must be registered there.
            return workContext.Resolve<T>();
        }
    }
}
