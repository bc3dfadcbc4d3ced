/*
 * Declares a component service that is set up from a rule and then creates, deletes or returns a
 * component.
 */
using SCM.WMS7.DTO.Api.Component;

namespace SCM.WMS7.Service.Component
{
    public interface IComponentService
    {
        void Init(ComponentRuleDTO componentRule);

        void Create(ComponentDTO component);

        void Delete();

        ComponentDTO GetComponent();
    }
}
