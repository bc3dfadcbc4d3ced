/*
 * Holds the system module number code OutBound as a string constant.
 */
namespace SCM.WMS7.DTO.Enum
{
    public static class SystemModuleNumber
    {
        public const string OutBound = "OutBound";
    }
}
