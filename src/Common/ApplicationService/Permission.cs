/*
 * Declares Permission, a static class that has no members.
 */
namespace SCM.WMS7.Service.Common.ApplicationService
{
    public static class Permission
    {
    }
}
