using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.Flow
{
    /// <summary>
    /// 分配流程
    /// </summary>
    public interface IAllocateFlow
    {
        /// <summary>
        /// 初始化规则Id
        /// </summary>
        /// <param name="ruleId"></param>
        void Init(string ruleId, IAllocationInvProvide allocationInvProvide);

        /// <summary>
        /// 执行
        /// </summary>
        void Execute();
    }
}
