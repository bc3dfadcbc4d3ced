using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Grouping support for packing. Order, UDF, owner info, pack service and transport are all fed
    /// in through setters.
    /// </summary>
    public interface IShippingGroupSupportService
    {
        /// <summary>
        /// Takes no arguments, so it relies on state provided through the setters below.
        /// </summary>
        ShippingPackingEditDTO GetShippingPackings(); 

        /// <summary>
        /// 执行分组装托
        /// </summary>
        void ExceuteMerge();

        /// <summary>
        /// 取消集货
        /// </summary>
        void CancelMerge();

        /// <summary>
        /// 重置集货
        /// </summary>
        void ResetMerge();

        /// <summary>
        /// 设置订单信息
        /// </summary>
        void SetParam(string orderId, shipping_order order = null);


        /// <summary>
        /// 设置订单UDF
        /// 设置分组UDF
        /// </summary>
        void SetParam(shipping_udf orderUdf, List<shipping_pick_detail> pickDetails);


        /// <summary>
        /// Owner info is passed in its cached form, the same type
        /// IShippingOrderService.GetCacheOwnerInfo returns.
        /// </summary>
        void SetOwnerInfo(CacheOwnerInfo ownerInfo);

        /// <summary>
        /// 设置分拣方案
        /// </summary>
        void SetPackService(ISkuPackService skuPackService);

        /// <summary>
        /// 产生新的分拣方案
        /// </summary>
        void CreateShippingPlan();

        /// <summary>
        /// 获取单货品每托盘数量
        /// </summary>
        decimal GetSkuPalletQty(string orderId, string skuId);

        /// <summary>
        /// 运输方式，决定单据是否支持许子母单（同托或者异托）
        /// </summary>
        void SetTransportMode(shipping_transport transport);
    }
}
