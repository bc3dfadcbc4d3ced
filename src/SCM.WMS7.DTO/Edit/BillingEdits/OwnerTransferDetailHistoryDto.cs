/*
 * Records one owner transfer detail line as history: the stock before the transfer (owner, SKU,
 * lot, location, LPN, case, quantity) and after it (the To fields, including a full set of thirty
 * To lot attributes). It also records the receipt source, pack and units, status and audit stamps.
 * Names are PascalCase, unlike the column-style names of the Edit DTOs, so they do not pair with
 * those by name.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit.BillingEdits
{
    public class OwnerTransferDetailHistoryDto
    {
        public string CaseId { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string EaUomId { get; set; }
        public string Guid { get; set; }
        public string KeyLot { get; set; }
        /// <summary>
        /// LineId and WmsLineId are both nullable decimals, just as OtransferId and WmsOtransferId
        /// are both strings. The class holds the two numberings side by side, and nothing here
        /// links them.
        /// </summary>
        public decimal? LineId { get; set; }
        public string Loc { get; set; }
        public string Lot { get; set; }
        public string LpnId { get; set; }
        public string OtransferId { get; set; }
        /// <summary>
        /// OtransferQty and ToOtransferQty are separate nullable quantities, so the amounts before
        /// and after are stored independently and nothing here checks that they agree.
        /// </summary>
        public decimal? OtransferQty { get; set; }
        /// <summary>
        /// A non-nullable int, so a history row built without it reads 0.
        /// </summary>
        public int OtransferStatusSc { get; set; }
        public string OwnerId { get; set; }
        public string PackId { get; set; }
        public decimal? PackQty { get; set; }
        public string ReceiptId { get; set; }
        public decimal? ReceiptLineId { get; set; }
        public string SkuId { get; set; }
        public string SkuName { get; set; }
        public string SkuOwnerId { get; set; }
        public string ToCaseId { get; set; }
        public DateTime? ToExpireDate { get; set; }
        public string ToExternalLot { get; set; }
        public string ToFactoryCode { get; set; }
        public string ToKeyLot { get; set; }
        public string ToLoc { get; set; }
        public string ToLot { get; set; }
        /// <summary>
        /// ToLotAttr01 to ToLotAttr25 are strings, 26 and 27 are nullable dates, and 28 to 30 are
        /// nullable decimals, which is the same typing as the lot attributes on the assembly detail
        /// DTOs.
        /// </summary>
        public string ToLotAttr01 { get; set; }
        public string ToLotAttr02 { get; set; }
        public string ToLotAttr03 { get; set; }
        public string ToLotAttr04 { get; set; }
        public string ToLotAttr05 { get; set; }
        public string ToLotAttr06 { get; set; }
        public string ToLotAttr07 { get; set; }
        public string ToLotAttr08 { get; set; }
        public string ToLotAttr09 { get; set; }
        public string ToLotAttr10 { get; set; }
        public string ToLotAttr11 { get; set; }
        public string ToLotAttr12 { get; set; }
        public string ToLotAttr13 { get; set; }
        public string ToLotAttr14 { get; set; }
        public string ToLotAttr15 { get; set; }
        public string ToLotAttr16 { get; set; }
        public string ToLotAttr17 { get; set; }
        public string ToLotAttr18 { get; set; }
        public string ToLotAttr19 { get; set; }
        public string ToLotAttr20 { get; set; }
        public string ToLotAttr21 { get; set; }
        public string ToLotAttr22 { get; set; }
        public string ToLotAttr23 { get; set; }
        public string ToLotAttr24 { get; set; }
        public string ToLotAttr25 { get; set; }
        public DateTime? ToLotAttr26 { get; set; }
        public DateTime? ToLotAttr27 { get; set; }
        public decimal? ToLotAttr28 { get; set; }
        public decimal? ToLotAttr29 { get; set; }
        public decimal? ToLotAttr30 { get; set; }
        public string ToLpnId { get; set; }
        public decimal? ToOtransferQty { get; set; }
        public string ToOwnerId { get; set; }
        public DateTime? ToProduceDate { get; set; }
        public string ToSkuId { get; set; }
        public string ToSkuName { get; set; }
        public string ToSkuOwnerId { get; set; }
        public string ToSkuProperty { get; set; }
        public string ToStorageLocation { get; set; }
        public string ToVendorId { get; set; }
        /// <summary>
        /// UomId and EaUomId are two independent strings; nothing here relates one to the other.
        /// </summary>
        public string UomId { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string WhId { get; set; }
        public decimal? WmsLineId { get; set; }
        public string WmsOtransferId { get; set; }
    }
}
