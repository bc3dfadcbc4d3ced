/*
 * Holds a single string constant used as a shared lookup key.
 */
namespace SCM.WMS7.DTO.Customization.LF
{
    public static class ObjectAndData
    {
        public const string AWCKey = "AWCKey";
    }
}
