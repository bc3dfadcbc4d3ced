using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.PRIRORIO;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IPRIRORIOService
    {
        #region ReceiptOrder
        List<object> GetReceiptOrder(SearchParameters searchParameters);
        List<object> GetReceiptDetail(string receiptId, string skuId);
        /// <summary>
        /// receiptIds is one string, not a list, so several receipts have to be packed into it by
        /// the caller.
        /// </summary>
        string CloseReceipt(string receiptIds);
#if CANNOT_COMPILE // nobody implements or calls it
        string ReceiveReceipt(string receiptId, decimal lineId, decimal? qty, string skuProperty, DateTime? productDate, string loc);
#endif

        #endregion

        #region ShippingOrder
        List<object> GetShippingOrder(SearchParameters searchParameters);
        List<object> GetShippingOrders(SearchParameters searchParameters);
        List<object> GetShippingOrdersDetail(string shippingOrderId);
        List<object> GetShippingOrderDetail(string shippingOrderId, string skuId);
        List<object> GetShippingStockup(string shippingOrderId);
        /// <summary>
        /// iscancleStockup is a string flag, not a bool.
        /// </summary>
        string PickShipping(string shippingOrderId, decimal lineId, string skuId, string loc, decimal qty, string skuClass2, DateTime? productDate, string iscancleStockup);
        List<object> ShippingStockupDetails(string shippingOrderId);
#if CANNOT_COMPILE // nobody implements or calls it
        object GetShippingOrderInfo(string shippingOrderId);
#endif

        string SavePickShipping(string shippingOrderId, List<RePickDetail> RePickDetails);

        object GetInvs(SearchParameters searchParameters, List<string> skuclassId);
        List<DTO.Query.SkuClassQueryDTO> GetSkuClassListByPage(SearchParameters search);

        #endregion

        #region 创建订单

        List<object> GetShippingOrderType();

        List<object> GetShippingSku(string skuId, string ownerId);

        /// <summary>
        /// Builds a shipping order of the given type from the detail lines and returns the outcome
        /// as a string.
        /// </summary>
        string CreateShippingOrder(string orderType, List<ShippingOrderDetail> details);

        #endregion
    }
}
