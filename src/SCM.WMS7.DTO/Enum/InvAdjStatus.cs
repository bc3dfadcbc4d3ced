namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class InvAdjStatus
    {
        public const int New = 10;
        public const int Confirmed = 60;
        public const int PartConfirmed = 55;
    }
}
