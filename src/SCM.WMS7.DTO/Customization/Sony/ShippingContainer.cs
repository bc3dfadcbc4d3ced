namespace SCM.WMS7.DTO.Customization.Sony
{
    /// <summary>
    /// A shipping container whose volume and weight are recalculated.
    /// </summary>
    public class ShippingContainer
    {
        public string SHIPPING_CONTAINER_ID { get; set; }
    }
}
