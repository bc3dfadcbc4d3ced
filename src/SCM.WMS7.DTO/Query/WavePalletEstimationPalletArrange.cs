/*
 * Holds one pallet's volume and weight with their limits and surplus. All six are nullable
 * decimals that start null, and lifted arithmetic gives null if any operand is null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WavePalletEstimationPalletArrange
    {
        public decimal? PALLET_SURPLUS_VOLUME { get; set; }
        public decimal? PALLET_SURPLUS_WEIGHT { get; set; }
        public decimal? PALLET_VOLUME { get; set; }
        public decimal? PALLET_VOLUME_LIMIT { get; set; }
        public decimal? PALLET_WEIGHT { get; set; }
        public decimal? PALLET_WEIGHT_LIMIT { get; set; }
    }
}
