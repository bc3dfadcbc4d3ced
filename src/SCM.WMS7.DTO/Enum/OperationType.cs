namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes of OperationType, stored and compared as text; each member's value is its name.
    /// </summary>
    public static class OperationType
    {
        public const string SHIPPINGORDER = "SHIPPINGORDER";
        public const string SKU = "SKU";
        public const string MOVE = "MOVE";
        public const string OTRANSFER = "OTRANSFER";
        public const string PAYABLE = "PAYABLE";
        public const string WEIGHING = "WEIGHING";
        public const string BOX = "BOX";
        public const string VAS = "VAS";
        public const string ARRANGE = "ARRANGE";
        public const string ProduceScrap = "ProduceScrap";
        public const string ADJUSTMENT = "ADJUSTMENT";
    }
}
