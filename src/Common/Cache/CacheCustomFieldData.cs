/*
 * Declares CacheCustomFieldData, a static class that has no members.
 */
namespace SCM.WMS7.Service.Common.Cache
{
    public static class CacheCustomFieldData
    {
    }
}
