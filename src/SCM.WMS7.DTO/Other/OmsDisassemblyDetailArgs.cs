/*
 * Holds one disassembly detail line: the SKU and owner, the inventory position it came from
 * (location, lot, LPN, case, receipt), the quantity, the work order and pick it belongs to, lot
 * attributes, dates and audit stamps. Every value is optional except ReceiptLineId, which is a
 * plain decimal. Ten free-text user-defined fields and a remark ride along as strings. Nothing in
 * the type checks one field against another.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class OmsDisassemblyDetailArgs
    {
        public string CaseId { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedDate { get; set; }
        /// <summary>
        /// DisassemblyDetailStatus is a string code, unlike the int Status on the receipt history
        /// type in this folder, so a status needs converting when moved between the two.
        /// </summary>
        public string DisassemblyDetailStatus { get; set; }
        public string DisassemblyDremark { get; set; }
        /// <summary>
        /// The user-defined fields are declared in string order (1, 10, then 2 to 9), so check them
        /// by name when making sure all ten are mapped.
        /// </summary>
        public string DisassemblyDudf1 { get; set; }
        public string DisassemblyDudf10 { get; set; }
        public string DisassemblyDudf2 { get; set; }
        public string DisassemblyDudf3 { get; set; }
        public string DisassemblyDudf4 { get; set; }
        public string DisassemblyDudf5 { get; set; }
        public string DisassemblyDudf6 { get; set; }
        public string DisassemblyDudf7 { get; set; }
        public string DisassemblyDudf8 { get; set; }
        public string DisassemblyDudf9 { get; set; }
        public string DisassemblyPickId { get; set; }
        /// <summary>
        /// DisassemblyQty is nullable: null means no quantity was supplied, which is distinct from
        /// an explicit 0.
        /// </summary>
        public decimal? DisassemblyQty { get; set; }
        public DateTime? ExpireDate { get; set; }
        public string ExternalLot { get; set; }
        public string FactoryCode { get; set; }
        public string KeyLot { get; set; }
        public decimal? LineId { get; set; }
        public string Loc { get; set; }
        public string Lot { get; set; }
        /// <summary>
        /// LotAttr01 to LotAttr25 are strings, LotAttr26 and LotAttr27 nullable dates, and
        /// LotAttr28 to LotAttr30 nullable decimals.
        /// </summary>
        public string LotAttr01 { get; set; }
        public string LotAttr02 { get; set; }
        public string LotAttr03 { get; set; }
        public string LotAttr04 { get; set; }
        public string LotAttr05 { get; set; }
        public string LotAttr06 { get; set; }
        public string LotAttr07 { get; set; }
        public string LotAttr08 { get; set; }
        public string LotAttr09 { get; set; }
        public string LotAttr10 { get; set; }
        public string LotAttr11 { get; set; }
        public string LotAttr12 { get; set; }
        public string LotAttr13 { get; set; }
        public string LotAttr14 { get; set; }
        public string LotAttr15 { get; set; }
        public string LotAttr16 { get; set; }
        public string LotAttr17 { get; set; }
        public string LotAttr18 { get; set; }
        public string LotAttr19 { get; set; }
        public string LotAttr20 { get; set; }
        public string LotAttr21 { get; set; }
        public string LotAttr22 { get; set; }
        public string LotAttr23 { get; set; }
        public string LotAttr24 { get; set; }
        public string LotAttr25 { get; set; }
        public DateTime? LotAttr26 { get; set; }
        public DateTime? LotAttr27 { get; set; }
        public decimal? LotAttr28 { get; set; }
        public decimal? LotAttr29 { get; set; }
        public decimal? LotAttr30 { get; set; }
        public string LpnId { get; set; }
        public string OwnerId { get; set; }
        public string PackId { get; set; }
        public DateTime? ProduceDate { get; set; }
        public string PtStatusSc { get; set; }
        public DateTime? ReceiptDate { get; set; }
        public string ReceiptId { get; set; }
        public decimal ReceiptLineId { get; set; }
        public string SkuId { get; set; }
        public string SkuName { get; set; }
        public string SkuOwnerId { get; set; }
        public string SkuProperty { get; set; }
        public string StorageLocation { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string VendorId { get; set; }
        public string WhId { get; set; }
        public string WmsId { get; set; }
        public decimal? WmsLineId { get; set; }
        public string WorkOrderId { get; set; }
    }
}
