namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status of a serial intercept (serial_intercept.STATUS, a string): the code compares and assigns the
    /// members with STATUS and compares Enable with the Y/N flag IS_EDI_SYNC, so Enable is "Y", Disable "N".
    /// </summary>
    public static class SerialInterceptStatus
    {
        public const string Enable = "Y";
        public const string Disable = "N";
    }
}
