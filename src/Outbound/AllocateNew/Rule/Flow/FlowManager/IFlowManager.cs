/*
 * Extends ICalcNextFlow, so one object both computes the next ComponentRelationDTO and supplies
 * the IComponentProcessor and the re-execution check for a flow.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager
{
    public interface IFlowManager: ICalcNextFlow
    {
        IComponentProcessor GetProcessor(ComponentRelationDTO flow);

        bool IsReExecute(ComponentRelationDTO flow, List<ComponentRelationDTO> executedFlows);
    }
}
