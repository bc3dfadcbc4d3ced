/*
 * Declares CommonMethodWork, a static class that has no members.
 */
namespace SCM.WMS7.Service.Common
{
    public static class CommonMethodWork
    {
    }
}
