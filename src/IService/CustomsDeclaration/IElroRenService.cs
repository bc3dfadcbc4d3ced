using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Order and receiving exchange with an external sales system. SetReceivingDatas must run
    /// before ExecuteReceiving, because ExecuteReceiving takes no input and works only on the data
    /// staged by that earlier call.
    /// </summary>
    public interface IElroRenService
    {
        /// <summary>
        /// 批量创建出库单
        /// </summary>
        /// <param name="saleShippingOrders"></param>
        /// <returns></returns>
        List<SalesShippingOrderDTO> SalesShippingOrder(List<SaleShippingOrder> saleShippingOrders);

        /// <summary>
        /// Creates shipping orders like SalesShippingOrder and also ships them out of stock in the
        /// same call.
        /// </summary>
        List<SalesShippingOrderDTO> SalesShippingOutStock(List<SaleShippingOrder> saleShippingOrders);

        /// <summary>
        /// 出库单取消
        /// </summary>
        /// <param name="shipments_inform_header_id">WMS出库单主档ID</param>
        /// <param name="shipments_order_code">WMS出库单号</param>
        /// <param name="doc_id">客户编号</param>
        /// <param name="ship_org_code">内部库存组织编码</param>
        /// <param name="ims">取消请求来源本系统编码</param>
        /// <returns>success：取消成功；fail：取消失败；cancle：取消中</returns>
        ApiResult CheckShippingOrderIsCanle(string shipments_inform_header_id, string shipments_order_code, string doc_id, string ship_org_code, string ims);
        /// <summary>
        /// 按批次获取库存信息
        /// </summary>
        /// <param name="inventoryId"></param>
        /// <param name="skuId"></param>
        /// <param name="skuProperty"></param>
        /// <param name="FactoryId"></param>
        /// <returns></returns>
        ApiResult<object> GetInvBySkuAndOwner(string inventoryId, string skuId, string skuProperty, string FactoryId);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 业务类型等于销售订单的收货单
        /// </summary>
        /// <param name="receiptOrderLists"></param>
        /// <returns></returns>
        ApiResult<string> SaveReceiptOrderTypeEqSales(List<ReceiptEditDTO> receiptOrderLists);
#endif

        /// <summary>
        /// Returns every detail line of the given shipping orders.
        /// </summary>
        List<shipping_order_detail> SearchShippingDetails(List<string> ShippingOrderIds);
        /// <summary>
        /// 查询根据外部订单号查询最早创建的未发货的出货订单
        /// </summary>
        /// <param name="EXTERNAL_ORDER_ID"></param>
        /// <returns></returns>
        List<string> SearchShippingLastByOrderDate(string EXTERNAL_ORDER_ID);
        /// <summary>
        /// Looks up inventory serials from a value that may be an LPN, a case or a serial number.
        /// BarcodeType reports which of these the input matched.
        /// </summary>
        List<InvSerialQueryDTO> GetInvSerialQueryList(string Lpn_Case_SerialNo, string Pickid, string SkuId, out string BarcodeType);
        /// <summary>
        /// 按序列号还是成品条码+优先级绑定序列号
        /// </summary>
        /// <param name="SerialNos"></param>
        /// <param name="unity"></param>
        /// <param name="ShippingOrderId"></param>
        /// <param name="PickId"></param>
        /// <param name="RealPickCount"></param>
        /// <param name="IsMemberCode"></param>
        /// <returns></returns>
        string ProcessData(List<string> SerialNos, IWmsWorkContext unity, string ShippingOrderId, string PickId, decimal RealPickCount, bool IsMemberCode);
        /// <summary>
        /// 设置收货
        /// </summary>
        /// <param name="datas"></param>
        void SetReceivingDatas(List<ReceiptDetailHistoryEditDTO> datas);
        /// <summary>
        /// 执行收货
        /// </summary>
        void ExecuteReceiving();
        /// <summary>
        /// Searches inventory serial records.
        /// </summary>
        List<InvSerialQueryDTO> GetInvSerialQuery(SearchParameters searchParameter);
    }
}
