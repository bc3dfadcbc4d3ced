namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes stored as text; the code uses the members as string constants.
    /// </summary>
    public static class IntransitStatus
    {
        public const string PartReceived = "PartReceived";
        public const string Received = "Received";
        public const string Submit = "Submit";
        public const string New = "New";
        public const string Closed = "Closed";
    }
}
