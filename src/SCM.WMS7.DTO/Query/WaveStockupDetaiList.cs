/*
 * Describes one stock-up line of a wave: customer, pick area and mode, logical location, target
 * LPN, release status, quantity, carton dimensions and pallet limits.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WaveStockupDetaiList
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public decimal HEIGHT { get; set; }
        public decimal LENGTH { get; set; }
        public string LOC_GROUP { get; set; }
        public decimal? P3_PACK_QTY { get; set; }
        /// <summary>
        /// P6_PACK_QTY, STOCKUP_QTY and the LENGTH, WIDTH and HEIGHT dimensions are plain decimals
        /// and read 0 when unset, whereas P3_PACK_QTY and the pallet, tare and volume fields can be
        /// null.
        /// </summary>
        public decimal P6_PACK_QTY { get; set; }
        public decimal? PALLET_VOLUME_LIMIT { get; set; }
        public decimal? PALLET_WEIGHT_LIMIT { get; set; }
        public string PICK_AREA { get; set; }
        public string PICK_MODE { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string RELEASE_STATUS { get; set; }
        public decimal STOCKUP_QTY { get; set; }
        public string TO_LPN_ID { get; set; }
        public string WAVE_ID { get; set; }
        public decimal WIDTH { get; set; }
        public string IS_SAMPLED { get; set; }
        public string LOC_CONVERGE { get; set; }
        public decimal? PL_TARE { get; set; }
        public decimal? PL_VOLUME { get; set; }
        public decimal? TARE3 { get; set; }
        public decimal? VOLUME3 { get; set; }
    }
}
