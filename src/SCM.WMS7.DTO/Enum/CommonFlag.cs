namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Yes/no flags as the Y/N text that the flag columns (IS_OK, IS_LOAD, IS_ACTIVE...) hold.
    /// </summary>
    public static class CommonFlag
    {
        public const string No = "N";
        public const string Yes = "Y";
    }
}
