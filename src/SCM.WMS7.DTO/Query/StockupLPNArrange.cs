/*
 * Holds one LPN's volume and weight beside their limits, with its wave and logical location, as
 * plain settable properties with no logic; unset decimals read 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class StockupLPNArrange
    {
        public string FULL { get; set; }
        public string LOGICAL_LOC_PK { get; set; }
        public decimal LPN_VOL { get; set; }
        public decimal LPN_VOL_LIMIT { get; set; }
        public decimal LPN_WGT { get; set; }
        public decimal LPN_WG_LIMIT { get; set; }
        public string TO_LPN_ID { get; set; }
        public string WAVE_ID { get; set; }
    }
}
