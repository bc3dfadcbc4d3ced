namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Serial interception types (serial_intercept.INTERCEPT_TYPE_SC, a string code column; the
    /// codes are the names, as the project's other _SC codes are).
    /// </summary>
    public static class SerialInterceptType
    {
        public const string Purchase = "Purchase";
        public const string Shipping = "Shipping";
        public const string Return = "Return";
    }
}
