/*
 * A marker interface with no members, so any class can implement it.
 */
namespace SCM.WMS7.DTO.IntegrationConfiguration
{
    public interface ITaskContext
    {
    }
}
