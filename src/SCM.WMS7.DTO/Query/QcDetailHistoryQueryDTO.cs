using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class QcDetailHistoryQueryDTO
    {
        public decimal? QC_QTY { get; set; }
        public string UDF7 { get; set; }
        public string UDF8 { get; set; }
        public string UDF9 { get; set; }
    }
}
