namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// A replenishment row as JALROTORService.GetReplenishmentData selects it from replenishment (its select
    /// list; REPLENISHMENT_STATUS_SC is the status's label there).
    /// </summary>
    public class ReplenishmentDto
    {
        public System.DateTime? CREATED_DATE { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_LPN_ID { get; set; }
        public string TO_LOC { get; set; }
        public string REPLENISHMENT_STATUS_SC { get; set; }
        public string ASSIGN_BY { get; set; }
    }
}
