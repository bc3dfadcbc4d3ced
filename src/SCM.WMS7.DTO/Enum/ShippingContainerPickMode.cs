namespace SCM.WMS7.DTO.Enum
{
    /// <summary>How a shipping container was picked, by name.</summary>
    public static class ShippingContainerPickMode
    {
        public const string RFPick = "RFPick";
        public const string VLMPick = "VLMPick";
    }
}
