/*
 * Carries one scrap record header keyed by PRODUCE_SCRAP_ID: the production line, location and
 * order, the creator, the warehouse and a nullable process date.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ProduceScrapEditDTO
    {
        public string CREATED_BY { get; set; }
        public string PRODUCE_LINE_ID { get; set; }
        public string PRODUCE_LOC { get; set; }
        public string PRODUCE_ORDER_ID { get; set; }
        public DateTime? PRODUCE_PROCESS_DATE { get; set; }
        public string PRODUCE_SCRAP_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
