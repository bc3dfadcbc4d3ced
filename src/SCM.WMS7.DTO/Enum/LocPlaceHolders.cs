namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class LocPlaceHolders
    {
        public const string Loc = "Loc";
        public const string CaseLoc = "CaseLoc";
        public const string PieceLoc = "PieceLoc";
    }
}
