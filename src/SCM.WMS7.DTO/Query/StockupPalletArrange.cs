/*
 * Holds a pallet's customer, SKU, stockup location, LPN volume and weight against pallet limits,
 * and its wave and logical location.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class StockupPalletArrange
    {
        public string CUSTOMER_ID { get; set; }
        public string FULL { get; set; }
        public string LOGICAL_LOC_PK { get; set; }
        public decimal LPN_VOLUME { get; set; }
        public decimal LPN_WEIGHT { get; set; }
        /// <summary>
        /// PALLET_QTY is nullable, unlike the volume and weight fields, so a missing count stays
        /// null instead of reading 0.
        /// </summary>
        public decimal? PALLET_QTY { get; set; }
        public decimal PALLET_VOLUME_LIMIT { get; set; }
        public decimal PALLET_WEIGHT_LIMIT { get; set; }
        public string SL_SKU_ID { get; set; }
        public string SL_STOCKUP_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string WAVE_ID { get; set; }
    }
}
