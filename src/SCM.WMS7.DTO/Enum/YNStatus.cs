namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The Y/N flag values.</summary>
    public static class YNStatus
    {
        public const string Y = "Y";
        public const string N = "N";
    }
}
