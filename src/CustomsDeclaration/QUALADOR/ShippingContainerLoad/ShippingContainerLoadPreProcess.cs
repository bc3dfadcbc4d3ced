/*
 * Prepares the shipping container service for a load step on one container. Init stores the
 * container id. Exceute registers that id with the container cache and hands the service the id,
 * the Load status and the cached order. It then sets the cached container status and runs the
 * existence and order status checks against Load. Init must be called first, since every call here
 * is keyed on the stored id.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR.ShippingContainerLoad
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Service.Common.Cache;
    using SCM.WMS7.Service.Common.Processor;
    using SCM.WMS7.Service.Outbound;

    /// <summary>
    /// 【出库】<转箱装箱>前置处理
    /// </summary>
    public class ShippingContainerLoadPreProcess : ICommandProcessor
    {
        private string loadOrderId;

        private CrudRepositoryBase repo;

        private string shippingContainerId;

        private ShippingContainerService containerService;
        private CacheShippingContainerRelatedData shippingContainerRelatedData;

        public ShippingContainerLoadPreProcess(CrudRepositoryBase repo, ShippingContainerService containerService, CacheShippingContainerRelatedData shippingContainerRelatedData)
        {
            this.repo = repo;
            this.containerService = containerService;
            this.shippingContainerRelatedData = shippingContainerRelatedData;
        }

        /// <summary>
        /// 初始化文本数据
        /// </summary>
        /// <param name="loadOrderId">装车单id</param>
        /// <param name="shippingContainerId">转装箱单id</param>
        public void Init(string loadOrderId, string shippingContainerId)
        {
            this.loadOrderId = loadOrderId;
            this.shippingContainerId = shippingContainerId;
        }

        /// <summary>
        /// 自定义处理
        /// </summary>
        public void Exceute()
        {
            // The cache is registered with this container id before its order and status are read
            // on the following lines.
            this.shippingContainerRelatedData.Register(shippingContainerId);
            this.containerService.SetData(
                this.shippingContainerId,
                null,
                (int)ShippingContainerStatus.Load,
                null,
                null,
                null,
                this.shippingContainerRelatedData.GetOrder());
            // Both checks below run only after the service has been given the id, the target
            // status, the order and the container status.
            this.containerService.SetContainerStatus(this.shippingContainerRelatedData.GetStatus());

            //检验容器已存在
            this.containerService.CheckExist();

            //检验容器的状态是否与实际匹配(不相符) 且可以自动修正   执行修正
            this.containerService.CheckOrderStatus(ShippingContainerStatus.Load);
        }
    }
}
