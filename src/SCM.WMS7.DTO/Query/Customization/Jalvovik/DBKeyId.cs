/*
 * Exposes PK as a compile-time constant string equal to its own name.
 */
namespace SCM.WMS7.DTO.Query.Customization.Jalvovik
{
    public static class DBKeyId
    {
        public const string PK = "PK";
    }
}
