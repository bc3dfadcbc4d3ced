namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// How a shipping container was created (shipping_container.CONTAINER_CREATION_MODE, a string
    /// column). "10" is the code the code writes for containers made while picking (RF / wave
    /// picking); the other codes follow in steps of ten.
    /// </summary>
    public static class ShippingContainerCreateMode
    {
        public const string RFPick = "10";
        public const string RFReview = "20";
        public const string Manual = "30";
        public const string EDI = "40";
    }
}
