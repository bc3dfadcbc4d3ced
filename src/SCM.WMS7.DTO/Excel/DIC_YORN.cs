namespace SCM.WMS7.DTO.Excel
{
    /// <summary>
    /// Holds the flag strings Y, N and TEMP as constants.
    /// </summary>
    public static class DIC_YORN
    {
        public const string YES = "Y";
        public const string NO = "N";
        public const string TEMP = "TEMP";
    }
}
