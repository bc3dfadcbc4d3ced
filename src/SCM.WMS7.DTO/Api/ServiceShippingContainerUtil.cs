using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.DTO.Api
{
    /// <summary>Shipping-container helpers on the work context, run inside the caller's transaction.</summary>
    public class ServiceShippingContainerUtil
    {
        private readonly IWmsWorkContext unity;

        public ServiceShippingContainerUtil(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>Cancels (deletes, as ShippingContainerService.DeleteMain does) the container while it is not yet
        /// (part-)shipped: any status from New up to Load; a shipped or closed container is refused by the status check.</summary>
        public void CancelNotShippedShippingContainer(string shippingContainerId)
        {
            unity.Resolve<ShippingContainerService>().DeleteMain(new List<string> { shippingContainerId },
                ShippingContainerStatus.New, ShippingContainerStatus.PartPick, ShippingContainerStatus.Pick, ShippingContainerStatus.PartReview,
                ShippingContainerStatus.Review, ShippingContainerStatus.Weight, ShippingContainerStatus.PartLoad, ShippingContainerStatus.Load);
        }

        /// <summary>Changes a flag of the container; the tree does not show which flag nor its values, so it is
        /// refused here.</summary>
        public void FlagModify(string shippingContainerId)
        {
            throw new NotSupportedException("ServiceShippingContainerUtil.FlagModify is not in this tree.");
        }
    }
}
