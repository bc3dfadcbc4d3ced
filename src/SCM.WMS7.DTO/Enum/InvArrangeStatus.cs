namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants. They stand in the order of the
    /// flow: the status steps of an order are built from the members in declaration order.
    /// </summary>
    public static class InvArrangeStatus
    {
        public const int New = 10;
        public const int Arrange = 20;
        public const int Complete = 150;
    }
}
