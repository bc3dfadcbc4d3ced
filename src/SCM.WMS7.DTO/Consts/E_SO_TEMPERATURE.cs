/*
 * Three temperature constants (frozen, chilled, ambient), each named by its own Chinese value.
 */
namespace SCM.WMS7.DTO.Consts
{
    public static class E_SO_TEMPERATURE
    {
        public const string 冷冻 = "冷冻";
        public const string 冷藏 = "冷藏";
        public const string 常温 = "常温";
    }
}
