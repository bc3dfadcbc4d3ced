namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Y/N flags as the text the flag columns (IS_ACTIVE...) hold.
    /// </summary>
    public static class ConstYesOrNo
    {
        public const string Yes = "Y";
        public const string No = "N";
    }
}
