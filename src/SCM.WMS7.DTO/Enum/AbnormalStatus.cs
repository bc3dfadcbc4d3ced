namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class AbnormalStatus
    {
        public const string CloseCase = "CloseCase";
        public const string Close = "Close";
        public const string New = "New";
    }
}
