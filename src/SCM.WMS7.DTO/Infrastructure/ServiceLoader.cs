/*
 * An empty static class with no members, so it holds no state and no behaviour.
 */
namespace SCM.WMS7.DTO.Infrastructure
{
    public static class ServiceLoader
    {
    }
}
