namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Modes of a disassembly order (DISASSEMBLY_MODE, text), the column that is also given
    /// AssemblyOrderMode.Standard: the standard mode is that code.
    /// </summary>
    public static class DisassemblyOrderMode
    {
        public const string Standard = AssemblyOrderMode.Standard;
    }
}
