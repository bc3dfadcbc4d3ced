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

        /// <summary>
        /// The builder of the load mode: pick lines (LoadOrderMode.ShippingPick) through ShippingPickDetailBuilder; no
        /// builder of container lines (LoadOrderMode.ShippingContainer) is in the tree.
        /// </summary>
        public IDetailBuilder Create(string mode)
        {
            if (mode == SCM.WMS7.DTO.Enum.LoadOrderMode.ShippingPick)
            {
                return workContext.Resolve<ShippingPickDetailBuilder>();
            }
            throw new System.NotSupportedException($"DetailBuilderFactory.Create({mode}) is not in this tree.");
        }

        public T Create<T>() where T : IDetailBuilder
        {
            // Each builder type comes from the container, so T must be registered there.
            return workContext.Resolve<T>();
        }
    }
}
