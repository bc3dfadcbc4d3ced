using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor
{
    /// <summary>
    /// Per the member docs, read Next only once IsComplete is true, and Exit releases temporary
    /// objects. IsComplete has a public setter, so callers can mark completion too.
    /// </summary>
    public interface IComponentProcessor
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="flow"></param>
        /// <param name="allocationInvProvide"></param>
        void Init(ComponentRelationDTO flow, IAllocationInvProvide allocationInvProvide);

        /// <summary>
        /// 获取下一个处理组件
        /// 当IsComplete = false时，不能运行此方法，否则会发生问题
        /// </summary>
        /// <returns></returns>
        public ComponentRelationDTO Next { get; }

        /// <summary>
        /// 是否已经完成
        /// </summary>
        bool IsComplete { get; set; }

        /// <summary>
        /// 执行方法
        /// </summary>
        void Execute();
        /// <summary>
        /// 释放临时对象：问题编号278281523049480192
        /// </summary>
        void Exit();
    }
}
