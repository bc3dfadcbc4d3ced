namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// The status codes of an abnormal work order (system code table AbnormalStatus), stored as text in
    /// ABNORMAL_STATUS_SC and parsed as numbers for its status steps, in the order of its steps: new, case
    /// closed, closed.
    /// </summary>
    public static class AbnormalStatus
    {
        public const string CloseCase = "20";
        public const string Close = "30";
        public const string New = "10";
    }
}
