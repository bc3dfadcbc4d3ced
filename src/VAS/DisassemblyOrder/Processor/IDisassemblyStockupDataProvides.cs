/*
 * Groups the quantity provider and the inventory assignment provider that disassembly stockup
 * draws on.
 */
using SCM.WMS7.Service.Common.Processor.AssignQtyDataProvide;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyStockupDataProvides
    {
        IAssignQtyDataProvide QtyDataProvide { get; }
        IDisassemblyAssignInvDataProvide InvDataProvide { get; }
    }
}
