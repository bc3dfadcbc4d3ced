/*
 * Three const strings, each equal to its name; ReplacementReceipt and ReplacementOrder share a
 * prefix, so compare whole values.
 */
namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Replacement types, by name.</summary>
    public static class ReplacementType
    {
        public const string CancelOrder = "CancelOrder";
        public const string ReplacementReceipt = "ReplacementReceipt";
        public const string ReplacementOrder = "ReplacementOrder";
    }
}
