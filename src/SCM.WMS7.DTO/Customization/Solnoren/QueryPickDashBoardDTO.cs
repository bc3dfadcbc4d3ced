/*
 * Holds one shipping order row for a picking dashboard: creation, designation and pick timestamps,
 * stockup and picked quantities, status and warning text, and a row SERIAL_NUMBER.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public class QueryPickDashBoardDTO
    {
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// DELAY_TIME and DELAY_TIME_STR are set separately, and nothing here keeps the text in
        /// step with the value; the same holds for STOCK_DURATION_TIME.
        /// </summary>
        public DateTime? DELAY_TIME { get; set; }
        public string DELAY_TIME_STR { get; set; }
        public DateTime? MAX_PICKED_DATE { get; set; }
        public DateTime? MIN_DESIGNATE_DATE { get; set; }
        public DateTime? MIN_PICKED_DATE { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public DateTime? PICK_DURATION_TIME { get; set; }
        public string PICK_STATUS { get; set; }
        public int SERIAL_NUMBER { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public DateTime? STOCK_DURATION_TIME { get; set; }
        public string STOCK_DURATION_TIME_STR { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string WARNING { get; set; }
    }
}
