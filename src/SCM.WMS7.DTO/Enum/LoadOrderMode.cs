namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class LoadOrderMode
    {
        public const string ShippingContainer = "ShippingContainer";
        public const string ShippingPick = "ShippingPick";
    }
}
