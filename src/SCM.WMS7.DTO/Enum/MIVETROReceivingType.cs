namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Receiving types of the MIVETRO receiving, used as strings (compared with the receiving type codes); each value is its name.</summary>
    public static class MIVETROReceivingType
    {
        public const string RECEIPT_DETAIL = "RECEIPT_DETAIL";
        public const string PALLETIZED_DETAIL = "PALLETIZED_DETAIL";
    }
}
