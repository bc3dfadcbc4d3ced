namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The Y flag of the Y/N columns.</summary>
    public static class WhetherFlag
    {
        public const string Y = "Y";
    }
}
