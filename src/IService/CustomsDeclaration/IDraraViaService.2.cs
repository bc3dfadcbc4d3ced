using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Customization.DraraVia;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Review, weighing and print data for shipping orders and waves, plus carrier and print point
    /// lookups.
    /// </summary>
    public interface IDraraViaService
    {
        /// <summary>
        /// Wave counterpart of GetShippingOrderInfo. Both return ReviewOrderInfo for an order or
        /// wave plus a SKU.
        /// </summary>
        ReviewOrderInfo GetWaveOrderInfo(string WaveId, string SkuId);

        ReviewOrderInfo GetShippingOrderInfo(string ShippingOrderId, string Skuid);

        List<ShippingPackingDetailListQueryDTO> GetWaveReviewInfo(SearchParameters seachParameters);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// IsWave is a string flag, not a bool, as it is in OrderReview and GetPrintInfo.
        /// </summary>
        WebApiResult OnekeyReview(string OrderId, string cartonNo, string IsWave);
#endif


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消复核
        /// </summary>
        WebApiResult CancelReview(SearchParameters seachParameters);
#endif

        /// <summary>
        /// 订单复核
        /// </summary>
        WebApiResult OrderReview(string shippingorderid, string cartonno, string skuid, List<string> serialList, decimal reviewQty,string IsWave,string Isserial,decimal weightqty,string ShippingPackingId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 检查复核数量
        /// </summary>
        void CheckReviewCount(string OrderId, string Skuid, decimal Reviewqty);
#endif

        /// <summary>
        /// 更新订单重量
        /// </summary>
        void UpdatePackingDetailWeightCommit(string SHIPPING_PACKING_ID, string CARTON_NO, decimal WEIGHT_QTY);


        /// <summary>
        /// 根据发运单找出商品箱的ID
        /// </summary>
        List<string> GetShippingOrderById(string SHIPPING_ORDER_ID);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取打印信息
        /// </summary>
        List<PrintLableQueryDTO> GetPrintInfo(string orderId, string IsWave);
#endif

        /// <summary>
        /// 获取中通子包号
        /// </summary>
        List<Model.Models.carrier_waybill> GetCarrierWayBill(string WAYBILL_NO);

        /// <summary>
        /// 获取运输商
        /// </summary>
        List<SCM.WMS7.DTO.Edit.CarrierEditDTO> GetCarrierInfo(SearchParameters seachParameters);

        /// <summary>
        /// 获取运行点与运输商接口关系
        /// </summary>
        List<CarrierInterfaceQueryDTO> GetCarrierInterfaceInfo(SearchParameters seachParameters);

        /// <summary>
        /// 获取运行点
        /// </summary>
        List<PrintPointDetailEditDTO> GetPrintPointInfo(SearchParameters seachParameters);


    }
}
