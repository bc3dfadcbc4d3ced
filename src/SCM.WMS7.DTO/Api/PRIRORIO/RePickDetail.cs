/*
 * Holds one picked line. LINE_ID, PICKED_QTY and PRODUCE_DATE are nullable and stay null when
 * unset; LOC and the two identifiers are text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.PRIRORIO
{
    public class RePickDetail
    {
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
