namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// sku 预分配库存 提供类
    /// </summary>
    public interface ISkuPreAllocateInvProvider
    {
        /// <summary>
        /// Hands out an ISkuPreAllocateInv. Call Init on it before querying it.
        /// </summary>
        ISkuPreAllocateInv Provider();
    }
}
