/*
 * A shorter stock row that keeps the key and quantity columns, carries only LOT_ATTR15 of the lot
 * attributes, and adds OWNER_NAME, SKU_NAME, SKU_NAME2 and SKU_CLASS_ID; having no date property,
 * it needs no using System.
 */
namespace SCM.WMS7.DTO.Query
{
    public class VInvGrpCardOrLocQueryDTO
    {
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// These quantities are nullable too, so unset values stay null.
        /// </summary>
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? HOLD_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
    }
}
