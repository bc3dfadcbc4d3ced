/*
 * Holds one wave stock-up row: wave, customer, target location and LPN ids, pick and location
 * settings, pallet limits, and PackInfo, which stays null until set. STOCKUP_LNUM alone is a
 * non-nullable decimal and reads 0 when unset, while case, volume and weight totals stay null.
 */
using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VWaveStockupDetailQueryDTO
    {
        public string CONTAINER_TYPE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string GUID { get; set; }
        public string IS_SAMPLED { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LOC_GROUP { get; set; }
        public string LOC_GROUP_ID { get; set; }
        /// <summary>
        /// The pallet limits are decimal?, while PREC_VOLUME and PREC_WEIGHT are strings that need
        /// parsing before any arithmetic. With a null limit, STOCKUP_VOL &gt; PALLET_VOLUME_LIMIT
        /// evaluates false.
        /// </summary>
        public decimal? PALLET_VOLUME_LIMIT { get; set; }
        public decimal? PALLET_WEIGHT_LIMIT { get; set; }
        public string PICK_AREA { get; set; }
        public string PICK_MODE { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string PREC_VOLUME { get; set; }
        public string PREC_WEIGHT { get; set; }
        /// <summary>
        /// The global:: qualifier resolves PackDetailKey from the root namespace, so a type of the
        /// same name nearer in scope cannot shadow it.
        /// </summary>
        public global::SCM.WMS7.DTO.Other.PackDetailKey PackInfo { get; set; }
        public string RELEASE_STATUS { get; set; }
        public string RELEASE_STATUS_CODE { get; set; }
        public decimal? STOCKUP_CASE { get; set; }
        public decimal STOCKUP_LNUM { get; set; }
        public decimal? STOCKUP_VOL { get; set; }
        public decimal? STOCKUP_WGT { get; set; }
        public decimal? TARE3 { get; set; }
        public string TO_LOC_ID { get; set; }
        public string TO_LPN_ID { get; set; }
        public decimal? VOLUME3 { get; set; }
        public string WAVE_ID { get; set; }
    }
}
