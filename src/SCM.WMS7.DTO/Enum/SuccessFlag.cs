namespace SCM.WMS7.DTO.Enum
{
    /// <summary>The Y/N values of a line's SUCCESS_FLAG.</summary>
    public static class SuccessFlag
    {
        public const string Success = "Y";
        public const string Fail = "N";
    }
}
