namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class BillBusinessType
    {
        public const string Storage = "Storage";
        public const string Outbound = "Outbound";
        public const string Movement = "Movement";
        public const string Transfer = "Transfer";
        public const string Otransfer = "Otransfer";
        public const string Inbound = "Inbound";
        public const string InvCount = "InvCount";
        public const string Rental = "Rental";
        public const string Vas = "Vas";
    }
}
