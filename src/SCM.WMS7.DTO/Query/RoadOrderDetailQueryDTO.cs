/*
 * One customer line of a road order, keyed by ROAD_ORDER_ID and LINE_ID, with a SORT_ID. Both
 * numbers are non-nullable and read 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class RoadOrderDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string ROAD_ORDER_ID { get; set; }
        public decimal SORT_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string ROAD_ORDER_DETAIL_UDF1 { get; set; }
    }
}
