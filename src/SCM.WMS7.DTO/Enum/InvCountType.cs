namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class InvCountType
    {
        public const string FST = "FST";
        public const string REC = "REC";
    }
}
