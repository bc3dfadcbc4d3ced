/*
 * Holds a summary of one terminal operation over the window from SCAN_START_TIME to SCAN_END_TIME,
 * with the order, owner, SKU, location and LPN involved.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TerminalOperateStatisticsEditDTO
    {
        /// <summary>
        /// Only OPERATE_SECOND is non-nullable. The effective and invalid seconds and QTY may stay
        /// null, so code that adds them up has to allow for null.
        /// </summary>
        public decimal? EFFECTIVE_OPERATE_SECOND { get; set; }
        public string FUNCTION_NAME { get; set; }
        public decimal? INVALID_OPERATE_SECOND { get; set; }
        public string LOC { get; set; }
        public string LPN { get; set; }
        public string MODEL_NAME { get; set; }
        public string OPERATED_BY { get; set; }
        public decimal OPERATE_SECOND { get; set; }
        public string ORDER_NUMBER { get; set; }
        public string OWNER { get; set; }
        public decimal? QTY { get; set; }
        public DateTime? SCAN_END_TIME { get; set; }
        public DateTime? SCAN_START_TIME { get; set; }
        public string SKU { get; set; }
        public string UOM_ID { get; set; }
    }
}
