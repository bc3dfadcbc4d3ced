namespace SCM.WMS7.DTO.Query.QueryDto.Master
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class CompareType
    {
        public const string Equal = "Equal";
        public const string NotEqual = "NotEqual";
    }
}
