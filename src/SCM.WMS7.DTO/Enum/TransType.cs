namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes of TransType, stored and compared as text; each member's value is its name.
    /// </summary>
    public static class TransType
    {
        public const string AO = "AO";
        public const string VAS = "VAS";
        public const string OT = "OT";
        public const string MV = "MV";
        public const string DA = "DA";
        public const string IN = "IN";
        public const string TR = "TR";
        public const string AJ = "AJ";
        public const string TRMV = "TRMV";
        public const string HD = "HD";
    }
}
