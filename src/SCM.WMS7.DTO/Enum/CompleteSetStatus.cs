namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class CompleteSetStatus
    {
        public const int Uniform = 10;
        public const int PartialSet = 20;
        public const int CompleteSet = 30;
    }
}
