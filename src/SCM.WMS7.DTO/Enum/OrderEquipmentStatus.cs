namespace SCM.WMS7.DTO.Enum
{
    public enum OrderEquipmentStatus
    {
        CostCheck,
        PartCostCheck,
    }
}
