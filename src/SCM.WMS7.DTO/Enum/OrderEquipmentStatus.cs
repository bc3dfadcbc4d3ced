namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Cost-check statuses of an order's equipment (shipping equipment EQIPMENT_STATUS, text): the cost check
    /// writes CostCheck and the same flow then requires ShippingEquipmentStatus.CostCheck ("20") of that row,
    /// so they are one code; PartCostCheck has no code shown and takes "25". The code stores X.ToString().
    /// </summary>
    public static class OrderEquipmentStatus
    {
        public const string CostCheck = ShippingEquipmentStatus.CostCheck;
        public const string PartCostCheck = "25";
    }
}
