/*
 * Declares repeat execution for rule flows. One call checks a flow against the list of flows
 * already executed, and the other works out repetition from a parent flow and a child flow.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute
{
    /// <summary>
    /// 多次执行
    /// </summary>
    public interface IMutlipleExecute
    {
        bool IsMutipleExecute(ComponentRelationDTO flow, List<ComponentRelationDTO> executedFlows);

        void CalcMutliple(ComponentRelationDTO flow, ComponentRelationDTO childFlow);
    }
}
