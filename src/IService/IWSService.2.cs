/*
 * Declares invoice creation and cancellation, receipt creation, and imports of receipt, inventory
 * transfer and shipping order details. Every invoice and import call takes a list. Results come
 * back in different forms: WebApiResult lists for the invoice calls and the batch receipt import,
 * a SyncResult list for shipping order details, an id string for the receipt and transfer calls,
 * and untyped objects for the receipt detail import.
 */
using Quantum.FrameWorkCore.EFEx.Impl;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public  interface IWSService
    {

        /// <summary>
        /// Invoices are created from OgReportEditDTO rows, and CancelInvoice takes only their id
        /// strings.
        /// </summary>
        List<WebApiResult> CreateInvoice(List<OgReportEditDTO> ogDtos);
        List<WebApiResult> CancelInvoice(List<string> ogIds);

        /// <summary>
        /// One receiptDetailHistoryGuid is given for the whole batch rather than per row, and one
        /// WebApiResult list comes back.
        /// </summary>
        List<WebApiResult> BatchImportRecepit(string receiptDetailHistoryGuid,List<ImportReceiptDTO> recepitDtos);

        /// <summary>
        /// 创建收货单
        /// </summary>
        /// <param name="receiptEditDTO">收货单表头（相比旧方法，这里的UDF56不需要去CheckInOrder取数据）。</param>
        /// <returns>RECEIPT_ID</returns>
        string CreatReceipt(ReceiptEditDTO receiptEditDTO);

        /// <summary>
        /// 导入收货明细，对已存在的数据进行更新，对不存在的数据进行批量创建
        ///  (注意：导入特有的逻辑，现为期初明细已经完成数量的情况下，再次导入会报错)
        /// </summary>
        /// <param name="operation">操作：不加Oms单时，允许导入期初明细。</param>
        /// <param name="ReceiptDetails"></param>
        /// <returns>返回新生成的明细行</returns>
        List<object> ImportReceiptDetail(string operation, List<ReceiptDetailEditDTO> ReceiptDetails);

        /// <summary>
        /// 导入移位单明细
        /// </summary>
        /// <param name="InvTransferDetails">移位明细</param>
        /// <param name="IsAllocation">移位之后是否需要进行自动分配</param>
        /// <returns>移位单号</returns>
        string ImportInvTransDetail(List<InvTransferDetailEditDTO> InvTransferDetails, List<SkuEditDTO> Skus, bool IsAllocation);

        /// <summary>
        /// 导入出库单明细。
        /// </summary>
        /// <param name="ShippingOrderDetailEdits">出库单明细列表</param>
        /// <param name="IsAllocation">是否进行自动分配</param>
        /// <returns>是否运行正确</returns>
        List<SyncResult> ImportShippingOrderDetail(List<ShippingOrderDetailEditDTO> ShippingOrderDetailEdits, bool IsAllocation);



    }
}
