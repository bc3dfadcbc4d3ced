namespace SCM.WMS7.DTO.Enum
{
    public enum MIVETROReceivingType
    {
        RECEIPT_DETAIL,
        PALLETIZED_DETAIL,
    }
}
