namespace SCM.WMS7.DTO.Common2
{
    /// <summary>The N flag of the Y/N columns.</summary>
    public static class SysConstants
    {
        public const string NO = "N";
    }
}
