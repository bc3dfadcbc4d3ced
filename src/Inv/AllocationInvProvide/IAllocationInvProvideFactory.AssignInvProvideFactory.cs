/*
 * Two factories each hand out an IAllocationInvProvide through CreateProvide; only the assign
 * factory also accepts an ISkuStockupInv, through SetStockupInv.
 */
using SCM.WMS7.Service.Outbound.Inv;

namespace SCM.WMS7.Service.Inv.AllocationInvProvide;

public interface IAllocationInvProvideFactory
{
    /// <summary>
    /// 创建对象
    /// </summary>
    /// <returns></returns>
    IAllocationInvProvide CreateProvide();
}

public interface IAssignInvProvideFactory
{
    /// <summary>
    /// 创建对象
    /// </summary>
    /// <returns></returns>
    IAllocationInvProvide CreateProvide();

    void SetStockupInv(ISkuStockupInv skuStockupInv);
}
