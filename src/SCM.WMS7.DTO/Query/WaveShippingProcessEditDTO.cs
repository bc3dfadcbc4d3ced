/*
 * Holds four int counters: total, success, fail and waiting. Each is 0 until it is set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WaveShippingProcessEditDTO
    {
        public int FAIL_COUNT { get; set; }
        public int SUCESS_COUNT { get; set; }
        public int TOTAL_COUNT { get; set; }
        public int WAIT_COUNT { get; set; }
    }
}
