/*
 * Declares a provider whose Provider call returns an ISkuPreAllocateInv.
 */
namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// SKU预分配库存提供器
    /// </summary>
    public interface ISkuPreAllocateInvProvider
    {
        ISkuPreAllocateInv Provider();
    }
}
