/*
 * Declares the contract for serial-based receiving and shipping. Inbound covers receipt detail
 * lookup, serial scanning, forced receiving and verification-code checks. Outbound covers shipping
 * data queries, serial scanning, execution, post-shipping flags, cancellation and order edits.
 * Batch save, manual posting and result queries complete the contract.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.SonyApiDTO;
using SCM.WMS7.DTO.Customization.SonySIH;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISonySIHService
    {
        ReceiptDetailReceiveDto SearchReceiptDetail(string externalReceiptId, string skuId);
        void SerialReceiving(ReceiptSerialReceivingDto serialReceivingDto);
        void ScanSerialAndReceiving(ReceiptSerialReceivingDto serialReceivingDto);
        void ForceReceiving(ReceiptSerialReceivingDto serialReceivingDto);
        /// <summary>
        /// Returns a string rather than a bool, so callers read the decision from the returned
        /// text.
        /// </summary>
        string IsShowVerificationCodeReceiving(ReceiptSerialReceivingDto receiptSerialReceivingDto);
        ReceiptEditDTO SaveReceipt(ReceiptSerialReceivingDto receiptSerialReceivingDto);
        ReceiptDetailReceiveDto SaveReceiptDetail(ReceiptSerialReceivingDto receiptSerialReceivingDto);
        #region 出货

        List<SonySIHShippingDataQuery> GetShippingDatas(SonySIHShippingDataQuery data);
        /// <summary>
        /// isManSearch defaults to false, so a caller must pass true to ask for the manual-search
        /// variant.
        /// </summary>
        List<SonySIHShippingDataQuery> GetShippingDataDetails(SonySIHShippingDataQuery data, bool isManSearch = false);
        void ScanSerialAndShipping(SonySIHSerialShippingDTO data);
        List<SyncResult> ShippingExec(SearchParameters search, int count);
        List<SyncResult> ShippingAfterFlag(List<string> orderIds);
        string CheckIsShippingFinish(SonySIHSerialShippingDTO data);
        string IsShowVerificationCodeByShipping(SonySIHSerialShippingDTO data);
        void CancelShipping(SonySIHSerialShippingDTO data);
        void AddOrderDetail(SonySIHSerialShippingDTO data);
        void EditOrderQty(SonySIHEditOrderQtyDTO data);

        #endregion

        /// <summary>
        /// isCompleteCover defaults to false here and in the shipping-order batch save, so that
        /// behaviour is off unless a caller passes true.
        /// </summary>
        List<SyncResult> BatchSaveReceipts(List<ReceiptEditDTO> datas, bool isCompleteCover=false);
        List<SyncResult> BatchSaveShippingOrders(List<ShippingOrderEditDTO> datas, bool isCompleteCover = false);
        void BatchManualPosting(List<string> receiptIds);
        List<VReceiptListQueryDTO> GetSoResultList(SearchParameters search);
        List<SyncResult> BatchRes();
        List<ReceiptDetailQueryDTO> SearchReceiptDetailAsync(SearchParameters search);
    }
}
