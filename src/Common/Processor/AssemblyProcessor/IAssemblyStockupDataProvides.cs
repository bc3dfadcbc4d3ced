/*
 * Bundles the quantity and inventory data providers used for assembly detail assignment.
 */
namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public interface IAssemblyStockupDataProvides
    {
        IAssemblyDetailAssignQtyDataProvide QtyDataProvide { get; }
        IAssemblyDetailAssignInvDataProvide InvDataProvide { get; }
    }
}
