/*
 * Holds one pallet estimate, with wave, customer and warehouse ids and nullable count, volume and
 * weight totals, plus audit fields and a sync flag. A null total means no value was set, which is
 * different from an estimate of zero.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WavePalletEstimationEditDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public decimal? ESTIMATION_PALLET_TOTAL_COUNT { get; set; }
        public decimal? ESTIMATION_PALLET_TOTAL_VOLUME { get; set; }
        public decimal? ESTIMATION_PALLET_TOTAL_WEIGHT { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
