namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class InvArrangeStatus
    {
        public const int New = 10;
        public const int Complete = 150;
        public const int Arrange = 20;
    }
}
