/*
 * Describes one transfer pick line, pairing the source SKU, lot, location, pallet and case with
 * TO_ targets, plus pack, quantities and status.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvTransferPickDetailQueryDTO
    {
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string TO_KEY_LOT { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOT { get; set; }
        /// <summary>
        /// TRANSFER_QTY and CONFIRM_QTY are nullable and independent; for example, a line with
        /// TRANSFER_QTY 5 keeps CONFIRM_QTY null until it is set, and nothing here limits it to 5.
        /// </summary>
        public decimal? TRANSFER_QTY { get; set; }
        public string TRANSFER_STATUS_CODE { get; set; }
        public string TRANSFER_STATUS_SC { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public System.DateTime? CREATED_DATE { get; set; }
        public string EA_UOM_ID { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// PACK_QTY is non-nullable and reads 0 when unset, unlike LINE_ID and the quantities.
        /// </summary>
        public decimal PACK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LPN_ID { get; set; }
        public string TO_SKU_ID { get; set; }
        public string TO_SKU_NAME { get; set; }
        public string TRANSFER_ID { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public System.DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        public decimal? CONFIRM_QTY { get; set; }
    }
}
