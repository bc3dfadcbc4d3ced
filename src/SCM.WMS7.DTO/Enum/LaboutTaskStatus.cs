namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes, stored as numbers; the code uses the members as int constants.
    /// </summary>
    public static class LaboutTaskStatus
    {
        public const int New = 10;
        public const int Processing = 20;
        public const int Complete = 150;
    }
}
