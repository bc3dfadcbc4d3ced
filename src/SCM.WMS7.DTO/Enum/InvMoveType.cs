namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class InvMoveType
    {
        public const string CancelPicked = "CancelPicked";
        public const string CancelAllocated = "CancelAllocated";
        public const string TemporaryLocation = "TemporaryLocation";
        public const string Normal = "Normal";
        public const string Replenishment = "Replenishment";
    }
}
