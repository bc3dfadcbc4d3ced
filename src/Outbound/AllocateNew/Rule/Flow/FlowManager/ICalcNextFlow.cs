/*
 * Given one ComponentRelationDTO, returns another; IFlowManager extends this contract.
 */
using SCM.WMS7.DTO.Api.Component;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager
{
    public interface ICalcNextFlow
    {
        ComponentRelationDTO CalcNextFlow(ComponentRelationDTO flow);
    }
}
