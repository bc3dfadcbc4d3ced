/*
 * An empty marker interface; implementing it adds no members to a type.
 */
namespace SCM.WMS7.DTO.Enum.EarlyWarning
{
    public interface IEarlyWarningResult
    {
    }
}
