using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Merges shipping orders and builds shipping plans; SetParam has to be called before the merge
    /// and plan methods.
    /// </summary>
    public interface IShippingGroupSupportService
    {
        /// <summary>
        /// Packing data for the order set by SetParam.
        /// </summary>
        ShippingPackingEditDTO GetShippingPackings();

        /// <summary>
        /// Merges orders using the parameters set beforehand.
        /// </summary>
        void ExceuteMerge();

        /// <summary>
        /// Undoes a merge.
        /// </summary>
        void CancelMerge();
        /// <summary>
        /// 应对
        /// </summary>
        void ResetMerge();
        /// <summary>
        /// When order is passed, it is used rather than being looked up by orderId.
        /// </summary>
        void SetParam(string orderId, shipping_order order = null);
        /// <summary>
        /// Sets parameters from a shipping UDF together with its pick details.
        /// </summary>
        void SetParam(shipping_udf orderUdf, System.Collections.Generic.List<shipping_pick_detail> pickDetails);
        /// <summary>
        /// Owner settings to use during merging.
        /// </summary>
        void SetOwnerInfo(CacheOwnerInfo ownerInfo);
        /// <summary>
        /// Pack service supplied by the caller.
        /// </summary>
        void SetPackService(ISkuPackService skuPackService);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Builds a shipping plan from the parameters set beforehand.
        /// </summary>
        void CreateShippingPlan();
#endif
        /// <summary>
        /// 获取出库订单中单个商品需要几托
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        decimal GetSkuPalletQty(string orderId, string skuId);
        /// <summary>
        /// Transport mode used when building the plan.
        /// </summary>
        void SetTransportMode(shipping_transport transport);
    }
}
