/*
 * Summarises one wave for a customer, with area and SKU lists held as single strings, a status and
 * its description, and the order, picked, stock-up and location quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class WaveQueryDetailSummaryDTO
    {
        public string AREA_IDS { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string IS_CHECK_LPN_BYCUSTOMER { get; set; }
        /// <summary>
        /// LOC_QTY is the only non-nullable quantity, so it reads 0 where the others read null.
        /// </summary>
        public decimal LOC_QTY { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_IDS { get; set; }
        public string STATUS { get; set; }
        public string STATUS_DESC { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string WAVE_ID { get; set; }
    }
}
