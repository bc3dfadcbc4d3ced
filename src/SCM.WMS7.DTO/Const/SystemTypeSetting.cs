namespace SCM.WMS7.DTO.Const
{
    public static class SystemTypeSetting
    {
        /// <summary>
        /// Format that writes a decimal with all its significant decimals and no trailing zeros
        /// (28 is the most a decimal holds): 1.50m gives "1.5", 2m gives "2".
        /// </summary>
        public const string DecimalMaxStringFormat = "0.############################";
    }
}
