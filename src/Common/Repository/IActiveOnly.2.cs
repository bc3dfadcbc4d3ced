/*
 * Declares a single parameterless SetActiveOnly call for repositories.
 */
namespace SCM.WMS7.Service.Common.Repository
{
    public interface IActiveOnly
    {
        void SetActiveOnly();
    }
}
