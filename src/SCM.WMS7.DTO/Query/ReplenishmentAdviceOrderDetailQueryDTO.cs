/*
 * One line of a replenishment advice order: SKU and owner, source and target locations, planned
 * and completed quantities, a stock quantity, a status and audit stamps.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ReplenishmentAdviceOrderDetailQueryDTO
    {
        /// <summary>
        /// COMPLETED_QTY is nullable, but PLAN_QTY and LIKU_INV_QTY are not, so those two read 0
        /// when unset.
        /// </summary>
        public decimal? COMPLETED_QTY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public decimal LIKU_INV_QTY { get; set; }
        /// <summary>
        /// A string, not a number, so ordering by it compares text: "10" sorts before "9".
        /// </summary>
        public string LINE_ID { get; set; }
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PLAN_QTY { get; set; }
        public string REPLENISHMENT_ADVICE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STATUS { get; set; }
        public string TO_LOC { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
