using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WavePickTaskMainQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string PICK_AREA { get; set; }
    }
}
