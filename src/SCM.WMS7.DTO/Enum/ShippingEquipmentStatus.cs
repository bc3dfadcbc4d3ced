namespace SCM.WMS7.DTO.Enum
{
    public enum ShippingEquipmentStatus
    {
        Review,
        New,
        CostCheck,
    }
}
