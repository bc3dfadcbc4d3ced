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
    /// Review, printing and carrier queries for one customer. IsWave selects between wave-based and
    /// single-order review.
    /// </summary>
    public interface IDraraViaService
    {
        /// <summary>
        /// 波次复核扫描Sku条码信息
        /// </summary>
        /// <param name="WaveId"></param>
        /// <param name="SkuId"></param>
        /// <returns></returns>
        ReviewOrderInfo GetWaveOrderInfo(string WaveId, string SkuId);

        /// <summary>
        /// 普通出库复核扫描Sku条码信息
        /// </summary>
        /// <param name="ShippingOrderId"></param>
        /// <param name="Skuid"></param>
        /// <returns></returns>
        ReviewOrderInfo GetShippingOrderInfo(string ShippingOrderId, string Skuid);
        /// <summary>
        /// 查询订单复核信息
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ShippingPackingDetailListQueryDTO> GetWaveReviewInfo(SearchParameters seachParameters);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 订单一键复核
        /// </summary>
        /// <param name="OrderId"></param>
        /// <param name="cartonNo"></param>
        /// <param name="IsWave"></param>
        /// <returns></returns>
        WebApiResult OnekeyReview(string OrderId, string cartonNo, string IsWave);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消复核
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        WebApiResult CancelReview(SearchParameters seachParameters);
#endif
        /// <summary>
        /// 订单复核
        /// </summary>
        /// <param name="IsWave"></param>
        /// <param name="Isserial"></param>
        /// <param name="serialList"></param>
        /// <param name="reviewQty"></param>
        /// <param name="weightqty"></param>
        /// <param name="ShippingPackingId"></param>
        /// <returns></returns>
        WebApiResult OrderReview(string shippingorderid, string cartonno, string skuid, List<string> serialList, decimal reviewQty, string IsWave, string Isserial, decimal weightqty, string ShippingPackingId);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据订单和物料校验复核总数和出货总数
        /// </summary>
        /// <param name="OrderId"></param>
        /// <param name="Skuid"></param>
        void CheckReviewCount(string OrderId, string Skuid, decimal Reviewqty);
#endif
        /// <summary>
        /// 更新标准重量
        /// </summary>
        /// <param name="SHIPPING_PACKING_ID"></param>
        /// <param name="CARTON_NO"></param>
        /// <param name="WEIGHT_QTY"></param>
        void UpdatePackingDetailWeightCommit(string SHIPPING_PACKING_ID, string CARTON_NO, decimal WEIGHT_QTY);

        /// <summary>
        /// 成本款开单更新云仓配送费用数据
        /// </summary>
        /// <param name="SHIPPING_ORDER_ID"></param>
        List<string> GetShippingOrderById(string SHIPPING_ORDER_ID);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 查询打印信息
        /// </summary>
        /// <returns></returns>
        List<PrintLableQueryDTO> GetPrintInfo(string orderId,string IsWave);
#endif
        /// <summary>
        /// 查询承运商运单
        /// </summary>
        /// <param name="WAYBILL_NO"></param>
        /// <returns></returns>
        List<carrier_waybill> GetCarrierWayBill(string WAYBILL_NO);
        /// <summary>
        /// 查询承运商任务
        /// </summary>
        ///<param name="seachParameters"></param>
        /// <returns></returns>
        List<CarrierEditDTO> GetCarrierInfo(SearchParameters seachParameters);
        /// <summary>
        /// 查询承运商接口
        /// </summary>
        ///<param name="seachParameters"></param>
        /// <returns></returns>
        List<CarrierInterfaceQueryDTO> GetCarrierInterfaceInfo(SearchParameters seachParameters);
        /// <summary>
        /// 查询打点接口
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<PrintPointDetailEditDTO> GetPrintPointInfo(SearchParameters seachParameters);


    }
}
