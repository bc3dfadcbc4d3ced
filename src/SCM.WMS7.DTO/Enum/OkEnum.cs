namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Result flags as stored and compared in text (SyncResult.IS_OK and similar).
    /// </summary>
    public static class OkEnum
    {
        public const string Y = "Y";
        public const string N = "N";
    }
}
