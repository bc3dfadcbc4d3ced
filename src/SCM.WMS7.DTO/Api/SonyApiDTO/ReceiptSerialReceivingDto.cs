/*
 * Bundles what receiving serials on one receipt line needs: the SKU and owner, the target
 * location, LPN and case, the carton, the scanned serial list, the quantity, the lot, receiving
 * info and a receipt detail edit DTO. Qty defaults to 0 while LineId may be null. IsCanRepectScan
 * and IsCheckScanQty are string flags, whereas IsDetailNew is a bool. SerialList stays null until
 * assigned.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.SonyApiDTO
{
    public class ReceiptSerialReceivingDto
    {
        public string CartonNumber { get; set; }
        public string ExternalId { get; set; }
        public string IsCanRepectScan { get; set; }
        public string IsCheckScanQty { get; set; }
        public bool IsDetailNew { get; set; }
        public decimal? LineId { get; set; }
        public string OrgSerialNo { get; set; }
        public string OwnerId { get; set; }
        public decimal Qty { get; set; }
        public global::SCM.WMS7.DTO.Edit.ReceiptDetailEditDTO ReceiptDetailEditDTO { get; set; }
        public string ReceiptId { get; set; }
        public ReceivingSkuDTO ReceivingInfo { get; set; }
        public List<string> SerialList { get; set; }
        public string SkuId { get; set; }
        public LotAttributeDTO SkuLot { get; set; }
        public string ToCaseId { get; set; }
        public string ToLocId { get; set; }
        public string ToLpnId { get; set; }
    }
}
