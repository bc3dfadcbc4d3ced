namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a consumables replacement order (REPLACEMENT_ORDER_STATUS, the ReplacementOrderStatus
    /// system codes): 10 on creation, then confirmed, by tens as the other order statuses go.
    /// </summary>
    public static class ReplacementOrderStatus
    {
        public const int New = 10;
        public const int Confirm = 20;
    }
}
