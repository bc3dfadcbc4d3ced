/*
 * Declares an empty interface with no members to implement.
 */
namespace SCM.WMS7.DTO.Config.Lifecycle
{
    public interface ILifecycleService
    {
    }
}
