namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// An equipment's EQUIPMENT_STATE, stored as the member's number (OrdinalCode). Normal is "10": the
    /// device tasks and the equipment cache take only the equipment at "10"; StopTakingOrder keeps a
    /// code of its own.
    /// </summary>
    public enum EquipmentState
    {
        StopTakingOrder = 20,
        Normal = 10,
    }
}
