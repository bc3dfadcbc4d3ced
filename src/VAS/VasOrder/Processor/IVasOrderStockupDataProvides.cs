/*
 * Groups the per-detail quantity and inventory assignment providers for VAS order stockup.
 */
namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderStockupDataProvides
    {
        IVasOrderDetailAssignQtyDataProvide QtyDataProvide { get; }
        IVasOrderDetailAssignInvDataProvide InvDataProvide { get; }
    }
}
