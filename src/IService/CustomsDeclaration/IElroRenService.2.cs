using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.Interface;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Sales shipping, receipt callback, inventory lookup and serial picking operations.
    /// </summary>
    public interface IElroRenService
    {
        /// <summary>
        /// 出库单
        /// </summary>
        List<SalesShippingOrderDTO> SalesShippingOrder(List<SaleShippingOrder> saleShippingOrders);
        /// <summary>
        /// 销售出库单出库
        /// </summary>
        List<SalesShippingOrderDTO> SalesShippingOutStock(List<SaleShippingOrder> saleShippingOrders);
        /// <summary>
        /// 出库单查询
        /// </summary>
        ApiResult CheckShippingOrderIsCanle(string shipments_inform_header_id, string shipments_order_code, string doc_id, string ship_org_code, string ims);

        /// <summary>
        /// Returns ApiResult&lt;object&gt;, so the payload is untyped, and the caller must know its
        /// shape.
        /// </summary>
        ApiResult<object> GetInvBySkuAndOwner(string inventoryId, string skuId, string skuProperty, string FactoryId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 新增普通到货通知单回调接口
        /// </summary>
        /// <param name="receiptOrderLists"></param>
        ApiResult<string> SaveReceiptOrderTypeEqSales(List<ReceiptEditDTO> receiptOrderLists);
#endif

        /// <summary>
        /// Returns model entities, fully qualified, for several shipping orders at once.
        /// </summary>
        List<SCM.WMS7.Model.Models.shipping_order_detail> SearchShippingDetails(List<string> ShippingOrderIds);

        List<string> SearchShippingLastByOrderDate(string EXTERNAL_ORDER_ID);

        /// <summary>
        /// BarcodeType is an out parameter, so it is always assigned when the method returns
        /// normally.
        /// </summary>
        List<InvSerialQueryDTO> GetInvSerialQueryList(string Lpn_Case_SerialNo, string Pickid, string SkuId, out string BarcodeType);

        /// <summary>
        /// 序列号拣货 - 保存拣货外部单据拣货相关
        /// </summary>
        string ProcessData(List<string> SerialNos, Quantum.Framework.IWmsWorkContext unity, string ShippingOrderId, string PickId, decimal RealPickCount, bool IsMemberCode);

        /// <summary>
        /// Stores receiving rows on the instance for a later ExecuteReceiving call.
        /// </summary>
        void SetReceivingDatas(List<ReceiptDetailHistoryEditDTO> datas);

        /// <summary>
        /// Takes no arguments, so the rows it works on must already be set on the instance, for
        /// example through SetReceivingDatas.
        /// </summary>
        void ExecuteReceiving();

        List<InvSerialQueryDTO> GetInvSerialQuery(SearchParameters searchParameter);
    }
}
