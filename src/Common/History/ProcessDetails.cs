/*
 * Declares ProcessDetails, a static class that has no members.
 */
namespace SCM.WMS7.Service.Common.History
{
    public static class ProcessDetails
    {
    }
}
