/*
 * Groups the per-detail quantity provider and the inventory-assignment provider that vas order
 * stockup reads from.
 */
namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public interface IVasOrderStockupDataProvides
    {
        IVasOrderDetailAssignQtyDataProvide QtyDataProvide { get; }

        /// <summary>
        /// 库存分配数据提供者
        /// </summary>
        IVasOrderDetailAssignInvDataProvide InvDataProvide { get; }
    }
}
