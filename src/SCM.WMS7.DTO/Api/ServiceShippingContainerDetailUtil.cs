using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.DTO.Api
{
    /// <summary>Shipping-container line helpers on the work context, run inside the caller's transaction.</summary>
    public class ServiceShippingContainerDetailUtil
    {
        private readonly IWmsWorkContext unity;

        public ServiceShippingContainerDetailUtil(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>Deletes the given lines of the container (all its lines when <paramref name="lineIds"/> is empty)
        /// through IShippingContainerService.DeleteShippingContainerDetail, which also resets the picks' container flags.</summary>
        public void DeleteShippingContainerDetail(string shippingContainerId, List<decimal> lineIds)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            var allLines = lineIds == null || lineIds.Count == 0;
            var details = repo.GetByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId
                                                                        && (allLines || lineIds.Contains(n.LINE_ID.Value)));
            var pickIds = details.Select(n => n.PICK_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            var picks = repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));
            var detailDtos = global::SCM.WMS7.Service.WmsAutoMapper.Mapper.Map<List<shipping_container_detail>, List<ShippingContainerDetailQueryDTO>>(details);
            unity.Resolve<IShippingContainerService>().DeleteShippingContainerDetail(shippingContainerId, detailDtos, picks);
        }
    }
}
