using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class WaveStockupPickSubmitDTO
    {
        public string CASE_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_UDF4 { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LPN_ID { get; set; }
        public List<string> USER_IDS { get; set; }
        public string WAVE_ID { get; set; }
    }
}
