using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.FlowManager;
using System.Collections.Generic;
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow.MutlipleExecute
{
    /// <summary>
    /// 多次执行接口
    /// </summary>
    public interface IMutlipleExecute
    {
        /// <summary>
        /// 是否 多次执行当前流程
        /// </summary>
        /// <param name="flow"></param>
        /// <param name="executedFlows"></param>
        /// <returns></returns>
        bool IsMutipleExecute(ComponentRelationDTO flow, List<ComponentRelationDTO> executedFlows);

        /// <summary>
        /// 计算 流程详细信息  包括 执行次数  满足条件 等信息
        /// 满足条件： 1.是分配组件成功。2.是已经达到分配组件设置的次数.
        /// 如果流程里 最后任然是 分配失败  将抛出异常
        /// </summary>
        /// <param name="flow"></param>
        /// <param name="childFlow"></param>
        void CalcMutliple(ComponentRelationDTO flow, ComponentRelationDTO childFlow);
    }
}
