/*
 * Defines the strings Week1 through Week7 and Y as consts, each equal to its own name, so callers
 * compare or store exactly these texts.
 */
namespace SCM.WMS7.DTO.Api.TMS7
{
    public static class KVConstant
    {
        public const string Week7 = "Week7";
        public const string Week6 = "Week6";
        public const string Week5 = "Week5";
        public const string Week4 = "Week4";
        public const string Week3 = "Week3";
        public const string Week2 = "Week2";
        public const string Week1 = "Week1";
        public const string Y = "Y";
    }
}
