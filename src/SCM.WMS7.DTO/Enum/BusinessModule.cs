/*
 * A static class of string constants whose values equal their names; callers compile the text in
 * directly.
 */
namespace SCM.WMS7.DTO.Enum
{
    public static class BusinessModule
    {
        public const string Receipt = "Receipt";
        public const string Exwarehouse = "Exwarehouse";
    }
}
