namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Modes of an assembly (and disassembly) order (ASSEMBLY_MODE, DISASSEMBLY_MODE, text): the code reads
    /// mode "10" as the standard BOM (its lines can't be deleted; its inherited-lot line makes one line per
    /// lot, as the Standard mode's inherited-lot line does). Dynamic has no code shown and takes "20".
    /// </summary>
    public static class AssemblyOrderMode
    {
        public const string Standard = "10";
        public const string Dynamic = "20";
    }
}
