/*
 * Defines Y as a compile-time string constant, so it can also appear in switch cases and
 * attributes.
 */
namespace SCM.WMS7.Service.Const
{
    public static class BoolYN
    {
        public const string Y = "Y";
    }
}
