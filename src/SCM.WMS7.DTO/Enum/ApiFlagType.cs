namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Result flags of API calls; a flag's Value is the code the remote side sends back.
    /// </summary>
    public sealed class ApiFlagType
    {
        public static readonly ApiFlagType Success = new ApiFlagType(nameof(Success));

        public static readonly ApiFlagType Failure = new ApiFlagType(nameof(Failure));

        private ApiFlagType(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }
}
