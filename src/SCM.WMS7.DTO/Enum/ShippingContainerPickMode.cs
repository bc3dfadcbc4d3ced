namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// How a shipping container is picked (shipping_container.PICK_MODE, a string column): "10" for a container picked by RF
    /// (the code writes ShippingContainerCreateMode.RFPick there, and ShippingContainerService.AllConfirmPick confirms only
    /// "10" containers); "40" for bin picking by a device (the containers whose tasks are issued to it); the code also
    /// writes "30" for containers made from voice-pick callbacks.
    /// </summary>
    public static class ShippingContainerPickMode
    {
        public const string RFPick = "10";
        public const string VLMPick = "40";
    }
}
