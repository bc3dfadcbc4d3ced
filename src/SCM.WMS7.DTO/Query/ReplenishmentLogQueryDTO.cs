using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The replenishment_log row as the UI edits and lists it (registered against replenishment_log with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ReplenishmentLogQueryDTO
    {
        public string OPERATING_STATUS { get; set; }
        public string REPLENISHMENT_IDENTITY { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string REPLENISHMENT_TEMPLATE_NAME { get; set; }
        public DateTime? REP_EXECUTE_DATE { get; set; }
        public decimal REP_GEN_ORDER_COUNT { get; set; }
        public decimal REP_QUERY_SKU_COUNT { get; set; }
        public string TRANSACTION_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
