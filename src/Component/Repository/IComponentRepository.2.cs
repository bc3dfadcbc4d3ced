/*
 * Declares storage of component content by id. Create returns an id, and a factory picks a
 * repository for each ComponentType.
 */
using SCM.WMS7.DTO.Enum.Component;

namespace SCM.WMS7.Service.Component.Repository
{
    public interface IComponentRepository
    {
        string Create(string componentContent);

        void Delete(string componentId);

        string GetContent(string componentId);
    }

    public interface IComponentRepositoryFactory
    {
        IComponentRepository Create(ComponentType type);
    }
}
