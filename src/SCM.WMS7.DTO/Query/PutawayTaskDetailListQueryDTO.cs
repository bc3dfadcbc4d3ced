using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PutawayTaskDetailListQueryDTO
    {
        public decimal? PT_LINE_ID { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public string TO_LOC { get; set; }
    }
}
