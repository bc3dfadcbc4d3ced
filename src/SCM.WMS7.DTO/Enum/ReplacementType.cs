namespace SCM.WMS7.DTO.Enum
{
    public enum ReplacementType
    {
        CancelOrder,
        ReplacementReceipt,
        ReplacementOrder,
    }
}
