namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class LocConvergeStyle
    {
        public const string Customer = "Customer";
        public const string Wave = "Wave";
        public const string Order = "Order";
    }
}
