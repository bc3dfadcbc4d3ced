namespace SCM.WMS7.DTO.Enum
{
    public enum EquipmentState
    {
        StopTakingOrder,
        Normal,
    }
}
