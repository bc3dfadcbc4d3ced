using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// Supplies the inventory assigner for disassembly stock-up; Validate checks its data.
    /// </summary>
    public interface IDisassemblyAssignInvDataProvide
    {
        /// <summary>
        /// 校验数据
        /// </summary>
        void Validate();

        /// <summary>
        /// 获取库存分配器
        /// </summary>
        /// <returns></returns>
        IAssignInv GetAssignInv();
    }
}
