namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class BillObjectType
    {
        public const string Owner = "Owner";
        public const string Entity = "Entity";
        public const string Customer = "Customer";
        public const string Vendor = "Vendor";
        public const string Carrier = "Carrier";
    }
}
