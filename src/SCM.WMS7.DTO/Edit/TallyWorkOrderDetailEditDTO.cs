/*
 * Holds one SKU line of a tally work order, with no logic. It carries quantities, lot and date
 * values, a status and audit fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TallyWorkOrderDetailEditDTO
    {
        /// <summary>
        /// CAN_PACKING_QTY, COMPLETE_PACKING_QTY and ORDER_QTY are nullable and independent.
        /// Nothing here derives one from another or caps the completed amount by the ordered one.
        /// </summary>
        public decimal? CAN_PACKING_QTY { get; set; }
        public decimal? COMPLETE_PACKING_QTY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal? LINE_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        public string WORK_ORDER_ID { get; set; }
        /// <summary>
        /// WORK_STATUS is a plain int that reads 0 when unset, and it is set apart from the work
        /// order's own WORK_STATUS.
        /// </summary>
        public int WORK_STATUS { get; set; }
    }
}
