/*
 * One replenishment line: source location and LPN, target location, template, its planned, task
 * and confirmed quantities, and a MergeKeyId.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Message
{
    public class ReplenishmentQueryWithLocaltionDTO
    {
        public string FROM_LOC { get; set; }
        public string FROM_LPN_ID { get; set; }
        public string MergeKeyId { get; set; }
        public string OWNER_ID { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        /// <summary>
        /// REP_QTY, REP_TASK_QTY and REP_CONFIRM_QTY are each nullable and set independently.
        /// </summary>
        public decimal? REP_CONFIRM_QTY { get; set; }
        public decimal? REP_QTY { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LOC { get; set; }
    }
}
