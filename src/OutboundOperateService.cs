/*
 * Static class that declares no members, so it carries no operations.
 */
namespace SCM.WMS7.Service
{
    public static class OutboundOperateService
    {
    }
}
