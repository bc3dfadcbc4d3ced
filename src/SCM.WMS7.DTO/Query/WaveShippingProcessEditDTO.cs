using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WaveShippingProcessEditDTO
    {
        public string FAIL_COUNT { get; set; }
        public int SUCESS_COUNT { get; set; }
        public int TOTAL_COUNT { get; set; }
        public string WAIT_COUNT { get; set; }
    }
}
