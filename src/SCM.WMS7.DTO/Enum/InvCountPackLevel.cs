namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class InvCountPackLevel
    {
        public const string WholeLpn = "WholeLpn";
        public const string WholeCase = "WholeCase";
        public const string EA = "EA";
        public const string CasePack = "CasePack";
    }
}
