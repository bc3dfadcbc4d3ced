namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class TransferStep
    {
        public const string Transfer = "Transfer";
    }
}
