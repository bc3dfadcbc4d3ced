namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Y/N flags as the text the flag columns (IS_ACTIVE...) hold.
    /// </summary>
    public static class BoolType
    {
        public const string True = "Y";
        public const string False = "N";
    }
}
