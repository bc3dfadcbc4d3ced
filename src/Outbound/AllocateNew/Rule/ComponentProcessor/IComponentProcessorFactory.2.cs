/*
 * Declares a factory that is initialised, creates component processors from a relation and an
 * allocation inventory provider, and returns already created ones by relation.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor
{
    public interface IComponentProcessorFactory
    {
        void Init();
        IComponentProcessor GetCreated(ComponentRelationDTO component);
        IComponentProcessor Create(ComponentRelationDTO component, IAllocationInvProvide allocationInvProvide);
    }
}
