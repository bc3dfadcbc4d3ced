namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class FlowStatus
    {
        public const string New = "New";
        public const string Processing = "Processing";
        public const string Complete = "Complete";
    }
}
