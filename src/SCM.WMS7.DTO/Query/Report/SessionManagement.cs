/*
 * A static class with no members, so it holds no state and cannot be instantiated.
 */
namespace SCM.WMS7.DTO.Query.Report
{
    public static class SessionManagement
    {
    }
}
