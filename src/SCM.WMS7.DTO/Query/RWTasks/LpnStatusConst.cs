/*
 * Holds one LPN status code under a nested ID class, and its value equals its name.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public static class LpnStatusConst
    {
        public static class ID
        {
            public const string USABLE = "USABLE";
        }
    }
}
