/*
 * Holds, per customer, a pallet count along with the pallets' volume and weight.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WavePalletEstimationCalculateResult
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        /// <summary>
        /// PALLET_COUNT defaults to 0, while volume and weight default to null.
        /// </summary>
        public decimal PALLET_COUNT { get; set; }
        public decimal? PALLET_VOLUME { get; set; }
        public decimal? PALLET_WEIGHT { get; set; }
    }
}
