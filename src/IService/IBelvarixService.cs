using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.Belvarix;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Customer-specific service for case receiving, QC, stock-up picking and weighing.
    /// </summary>
    public interface IBelvarixService
    {
        List<LpnCaseRecevingDTO> GetSkuLotAndPackCount(string receiptId);

#if CANNOT_COMPILE // nobody implements or calls it
        string CheckReceiveCase(string caseId);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Checks a receiving quantity before LpnCaseReceving runs; the returned string carries the
        /// check result.
        /// </summary>
        string LpnCaseRecevingCheck(string receiptId, string skuId,decimal receivingQty);
#endif

        string LpnCaseReceving(string receiptId, string lpnId, string caseNo,string skuId, decimal receivingQty, LotAttributeDTO lot);

        List<GalvenexQcQueryDTO> GetGalvenexQcQueryData(string receiptId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Creates the QC record for one receipt line and confirms it in the same call.
        /// </summary>
        void CreateReceiptQcAndConfirmQc(string receiptId, decimal lineId, QcDetailQueryDTO qcDetail, QcDetailHistoryQueryDTO qcDetailHistory);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        void LpnCaseStockupPick(
             string shippingOrderId, string loc, string lpnId, string toLpnId, string caseId,
             string toCaseId, string skuId, decimal pickedQty);
#endif


        /// <summary>
        /// Returns a pair of a status string and a payload.
        /// </summary>
        Tuple<string, object> WCSWeight(string name, string provider, string lotNO, string weight);


        List<VReceiptListQueryDTO> SearchReceiptDatas(SearchParameters Search);

        List<VReceiptDetailsQueryDTO> SearchReceiptDetailDatas(SearchParameters Search);
    }
}
