/*
 * Static class with no members; it holds no state or behaviour.
 */
namespace SCM.WMS7.Service.Jobs
{
    public static class BatchPassOrDenyJob
    {
    }
}
