namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class HandLabelStatus
    {
        public const int Closed = 150;
        public const int New = 10;
        public const int Print = 20;
        public const int PartPallet = 30;
        public const int Pallet = 40;
        public const int Handover = 50;
    }
}
