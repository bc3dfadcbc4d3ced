/*
 * A static class that declares no members, so it holds no state.
 */
namespace SCM.WMS7.Service.Tools
{
    public static class LpnUnionTool
    {
    }
}
