using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Integration entry points for invoices, receipts, transfers and shipping order imports.
    /// </summary>
    public interface IWSService
    {
        /// <summary>
        /// Invoice calls return one result per input item.
        /// </summary>
        List<WebApiResult> CreateInvoice(List<OgReportEditDTO> ogDtos);
        List<WebApiResult> CancelInvoice(List<string> ogIds);
        /// <summary>
        /// Receipt rows in the batch are tied to the given receipt detail history guid.
        /// </summary>
        List<WebApiResult> BatchImportRecepit(string receiptDetailHistoryGuid, List<ImportReceiptDTO> recepitDtos);
#if CANNOT_COMPILE // nobody implements or calls it
        string CreatReceipt(ReceiptEditDTO receiptEditDTO);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        List<object> ImportReceiptDetail(string operation, List<ReceiptDetailEditDTO> ReceiptDetails);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// When IsAllocation is true, the transfer details are also allocated after import.
        /// </summary>
        string ImportInvTransDetail(
                    List<InvTransferDetailEditDTO> InvTransferDetails,
                    List<SkuEditDTO> Skus,
                    bool IsAllocation);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// IsAllocation has the same meaning here as for transfer imports.
        /// </summary>
        List<SyncResult> ImportShippingOrderDetail(List<ShippingOrderDetailEditDTO> ShippingOrderDetailEdits, bool IsAllocation);
#endif

    }
}
