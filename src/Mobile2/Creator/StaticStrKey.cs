namespace SCM.WMS7.Service.Mobile2.Creator
{
    /// <summary>Fixed values the maintenance tracking orders use: flags, number keys, order type parts and statuses.</summary>
    public static class StaticStrKey
    {
        public const string Y = "Y";
        public const string N = "N";
        public const string R = "R";
        public const string D = "D";
        public const string S = "S";
        public const string RECEIPT = "RECEIPT";
        public const string SHIPPING_ORDER = "SHIPPING_ORDER";
        public const string Single = "Single";
        public const string BusinessBorrow = "BusinessBorrow";

        /// <summary>Status 10 (new), for the string status columns of receipts and shipping orders.</summary>
        public const string Des10 = "10";
    }
}
