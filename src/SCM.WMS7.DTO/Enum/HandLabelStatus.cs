namespace SCM.WMS7.DTO.Enum
{
    public enum HandLabelStatus
    {
        Closed,
        New,
        Print,
        PartPallet,
        Pallet,
        Handover,
    }
}
