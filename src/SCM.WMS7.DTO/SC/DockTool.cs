/*
 * Holds one constant, LocTypeOut, whose value is its own name, compiled into callers because it is
 * const.
 */
namespace SCM.WMS7.DTO.SC
{
    public static class DockTool
    {
        public const string LocTypeOut = "LocTypeOut";
    }
}
