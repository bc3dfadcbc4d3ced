/*
 * Declares receipt and shipping operations: queries that take SearchParameters, lookups by receipt
 * or shipping order id, and commands that receive, pick, save, close or create orders and report
 * back as a string. Most query results come back as untyped object lists, so callers must already
 * know the shape of each row.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api.PRIRORIO;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IPRIRORIOService
    {
        List<object> GetReceiptOrder(SearchParameters searchParameters);
        List<object> GetReceiptDetail(string receiptId, string skuId);
        string CloseReceipt(string receiptIds);
        /// <summary>
        /// qty and productDate are nullable, so a receive can be requested without a quantity or a
        /// production date; lineId picks the receipt line.
        /// </summary>
        string ReceiveReceipt(string receiptId, decimal lineId, decimal? qty, string skuProperty, DateTime? productDate, string loc);
        List<object> GetShippingOrder(SearchParameters searchParameters);
        List<object> GetShippingOrders(SearchParameters searchParameters);
        List<object> GetShippingOrdersDetail(string shippingOrderId);
        List<object> GetShippingOrderDetail(string shippingOrderId, string skuId);
        List<object> GetShippingStockup(string shippingOrderId);
        /// <summary>
        /// iscancleStockup is passed as a string, not a bool.
        /// </summary>
        string PickShipping(string shippingOrderId, decimal lineId, string skuId, string loc, decimal qty, string skuClass2, DateTime? productDate, string iscancleStockup);
        List<object> ShippingStockupDetails(string shippingOrderId);
        object GetShippingOrderInfo(string shippingOrderId);
        string SavePickShipping(string shippingOrderId, List<RePickDetail> RePickDetails);
        object GetInvs(SearchParameters searchParameters, List<string> skuclassId);
        List<SkuClassQueryDTO> GetSkuClassListByPage(SearchParameters search);
        List<object> GetShippingOrderType();
        List<object> GetShippingSku(string skuId, string ownerId);
        string CreateShippingOrder(string orderType, List<ShippingOrderDetail> details);
    }
}
