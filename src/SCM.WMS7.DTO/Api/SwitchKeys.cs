/*
 * Holds a key as a const, so its value is compiled into every caller that uses it.
 */
namespace SCM.WMS7.DTO.Api
{
    public static class SwitchKeys
    {
        public const string Center = "Center";
    }
}
