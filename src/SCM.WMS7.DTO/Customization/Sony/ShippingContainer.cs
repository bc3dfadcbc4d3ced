namespace SCM.WMS7.DTO.Customization.Sony
{
    /// <summary>
    /// A shipping container whose volume and weight are recalculated: only its id is set (SonyService) and read (ShippingContainersByContainerBusiness, ShippingContainersByWeightBusiness); nothing maps or fills it.
    /// </summary>
    public class ShippingContainer
    {
        public string SHIPPING_CONTAINER_ID { get; set; }
    }
}
