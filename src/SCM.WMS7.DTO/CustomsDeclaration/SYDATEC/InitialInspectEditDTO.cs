/*
 * Initial inspection entry for one receipt and SKU: factory, vendor, SKU name and spec, receipt
 * date, a check result with its reason, and received and rejected amounts.
 */
using System;
namespace SCM.WMS7.DTO.CustomsDeclaration.SYDATEC
{
    public class InitialInspectEditDTO
    {
        public string CheckAcceptResult { get; set; }
        public string FactoryId { get; set; }
        public string Reason { get; set; }
        public DateTime? ReceiptDate { get; set; }
        public string ReceiptId { get; set; }
        public decimal? ReceiveQty { get; set; }
        /// <summary>
        /// Amount by unit, held as text beside the nullable decimal ReceiveQty; RejectQtyByUom
        /// pairs with RejectQty in the same way.
        /// </summary>
        public string ReceiveQtyByUom { get; set; }
        public string ReceiveUom { get; set; }
        public decimal? RejectQty { get; set; }
        public string RejectQtyByUom { get; set; }
        public string SkuId { get; set; }
        public string SkuName { get; set; }
        public string SkuSpec { get; set; }
        public string Vendor { get; set; }
    }
}
