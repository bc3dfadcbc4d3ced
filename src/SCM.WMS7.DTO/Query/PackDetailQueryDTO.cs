using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PackDetailQueryDTO
    {
        public string PACK_ID { get; set; }
        public string PACK_LEVEL { get; set; }
        public string PACK_NAME { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
    }
}
