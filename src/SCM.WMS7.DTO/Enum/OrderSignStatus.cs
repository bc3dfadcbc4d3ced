namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Sign status codes of an order (SIGN_STATUS, an int column): open 10, partly signed 15, signed 20.</summary>
    public static class OrderSignStatus
    {
        public const int Open = 10;
        public const int PartSigned = 15;
        public const int Signed = 20;
    }
}
