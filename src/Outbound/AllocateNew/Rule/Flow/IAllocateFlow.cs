using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow
{
    /// <summary>
    /// 分配流程 按规则组件关系依次执行 开始 条件设置 库存筛选 库存排序 执行分配 预后处理
    /// 流程执行过程中 保存一个中间临时数据 当最后一个组件执行完成后 此临时数据将会释放
    /// </summary>
    public interface IAllocateFlow
    {
        /// <summary>
        /// Must be called before Execute, with the rule and the inventory source the flow will use.
        /// </summary>
        void Init(string ruleId, IAllocationInvProvide allocationInvProvide);

        /// <summary>
        /// Runs the components one after another according to their relations.
        /// </summary>
        void Execute();
    }
}
