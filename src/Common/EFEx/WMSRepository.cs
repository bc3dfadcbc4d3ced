/*
 * Declares WMSRepository, a static class that has no members.
 */
namespace SCM.WMS7.Service.Common.EFEx
{
    public static class WMSRepository
    {
    }
}
