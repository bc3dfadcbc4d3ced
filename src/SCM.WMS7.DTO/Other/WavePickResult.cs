/*
 * Reports a wave pick outcome: execution result, error, status, next location and total quantity
 * as strings, with nested order line and SKU result lists.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WavePickResult
    {
        public string ERROR_MSG { get; set; }
        public string EXEC_RESULT { get; set; }
        public string NEXT_LOC { get; set; }
        public string Status { get; set; }
        public string TotalPickQty { get; set; }
        public string WaveId { get; set; }
        public List<WaveOrderLineResult> waveOrderLine { get; set; }
        public List<WaveSkusResult> waveSkuList { get; set; }
    }
}
