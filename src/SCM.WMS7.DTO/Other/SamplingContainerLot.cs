/*
 * Describes one lot in a sampled container: owner, SKU, lot, dates, quantities and a sampling
 * result, with every date and quantity nullable.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SamplingContainerLot
    {
        public DateTime? EXPIRE_DATE { get; set; }
        public string LOT { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal? QTY { get; set; }
        /// <summary>
        /// Can be null independently of QTY, so arithmetic between the two must handle missing
        /// values.
        /// </summary>
        public decimal? SAMPLING_QTY { get; set; }
        public string SAMPLING_RESULT { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
