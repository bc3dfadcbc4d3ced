/*
 * Holds one string constant whose value is its own name, "TheNull".
 */
namespace SCM.WMS7.DTO.Enum
{
    public static class DataNull
    {
        public const string TheNull = "TheNull";
    }
}
