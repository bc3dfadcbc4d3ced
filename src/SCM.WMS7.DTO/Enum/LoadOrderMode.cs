namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Load modes of a load order (load_order.LOAD_MODE, sys code type LoadMode), stored as text: "10" loads
    /// shipping containers (LoadOrderService.IsContainerDetailType), "20" loads pick lines.
    /// </summary>
    public static class LoadOrderMode
    {
        public const string ShippingContainer = "10";
        public const string ShippingPick = "20";
    }
}
