using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The replenishment_advice_order row as the UI edits and lists it (registered against replenishment_advice_order with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ReplenishmentAdviceOrderQueryDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string MOVE_MODE_SC { get; set; }
        public string MOVE_TYPE_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string REPLENISHMENT_ADVICE_ID { get; set; }
        public string REPLENISHMENT_ADVICE_STATUS { get; set; }
        public decimal TOTAL_CONFIRM_QTY { get; set; }
        public decimal TOTAL_MOVE_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
