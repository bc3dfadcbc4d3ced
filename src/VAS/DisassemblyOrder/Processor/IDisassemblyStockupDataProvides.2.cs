/*
 * Groups the two providers that disassembly stockup reads from: one for quantities and one for
 * inventory assignment.
 */
using SCM.WMS7.Service.Common.Processor.AssignQtyDataProvide;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyStockupDataProvides
    {
        IAssignQtyDataProvide QtyDataProvide { get; }

        /// <summary>
        /// 库存分配数据提供者
        /// </summary>
        IDisassemblyAssignInvDataProvide InvDataProvide { get; }
    }
}
