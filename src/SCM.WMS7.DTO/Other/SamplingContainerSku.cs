/*
 * Mirrors SamplingContainerLot without LOT and the two dates, keeping owner, SKU, nullable
 * quantities and the sampling result.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SamplingContainerSku
    {
        public string OWNER_ID { get; set; }
        public decimal? QTY { get; set; }
        public decimal? SAMPLING_QTY { get; set; }
        public string SAMPLING_RESULT { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
