namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class AssemblyOrderMode
    {
        public const string Standard = "Standard";
        public const string Dynamic = "Dynamic";
    }
}
