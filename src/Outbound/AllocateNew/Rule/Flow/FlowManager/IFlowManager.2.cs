/*
 * Declares the flow manager. It extends next-flow calculation, maps a flow relation to its
 * IComponentProcessor, and decides from the list of flows already executed whether a flow runs
 * again.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager
{
    /// <summary>
    /// 流程管理器
    /// </summary>
    public interface IFlowManager  : ICalcNextFlow
    {
        IComponentProcessor GetProcessor(ComponentRelationDTO flow);

        bool IsReExecute(ComponentRelationDTO flow, List<ComponentRelationDTO> executedFlows);
    }
}
