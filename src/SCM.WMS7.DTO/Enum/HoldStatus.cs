namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class HoldStatus
    {
        public const int UnHold = 10;
        public const int Hold = 20;
        public const int IsHold = 30;
        public const int PartUnHold = 40;
    }
}
