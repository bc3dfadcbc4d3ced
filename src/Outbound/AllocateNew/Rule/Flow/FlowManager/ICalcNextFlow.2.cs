/*
 * Declares the step that takes the current ComponentRelationDTO and returns the next flow relation
 * to run.
 */
using SCM.WMS7.DTO.Api.Component;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager
{
    /// <summary>
    /// 计算下一个流程
    /// 由于有条件节点、运算节点
    /// 所以解耦计算下一个流程
    /// </summary>
    public interface ICalcNextFlow
    {
        ComponentRelationDTO CalcNextFlow(ComponentRelationDTO flow);
    }
}
