namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// Result status of a business call, as text.
    /// </summary>
    public static class BusinessStatus
    {
        public const string ERROR = "ERROR";
        public const string SUCCESS = "SUCCESS";
    }
}
