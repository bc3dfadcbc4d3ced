namespace SCM.WMS7.DTO.Enum.WES
{
    /// <summary>
    /// Holds the WES direction code WES2BS as a string constant.
    /// </summary>
    public static class Direction
    {
        public const string WES2BS = "WES2BS";
    }
}
