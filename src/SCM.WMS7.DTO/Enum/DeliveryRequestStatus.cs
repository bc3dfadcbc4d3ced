namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class DeliveryRequestStatus
    {
        public const int New = 10;
        public const int Audited = 20;
        public const int Closed = 150;
    }
}
