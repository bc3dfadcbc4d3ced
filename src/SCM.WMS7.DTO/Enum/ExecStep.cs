namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Outbound execution steps as text; rules are looked up as "Before" + step
    /// (VALIDATION_OT_TYPE_SC), so each value is the step's name.
    /// </summary>
    public static class ExecStep
    {
        public const string Stockup = "Stockup";
        public const string Allocate = "Allocate";
        public const string Pick = "Pick";
        public const string Shipping = "Shipping";
        public const string Review = "Review";
        public const string Preallocate = "Preallocate";
    }
}
