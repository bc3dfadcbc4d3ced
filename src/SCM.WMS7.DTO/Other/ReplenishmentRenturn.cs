using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReplenishmentRenturn
    {
        public decimal? LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PRIPRITY { get; set; }
        public decimal? REP_QTY { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public decimal? TO_AVAILABLE_QTY { get; set; }
    }
}
